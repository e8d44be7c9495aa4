/*
 * Describes one startup entry, or a group of entries, and derives the Spanish texts and icon path
 * shown for it. Enabled, RequiresAdmin and IsModifiable together decide the status and action
 * texts. SourceKind and Source decide the source label, and a group defers to its only entry when
 * it has exactly one.
 */
using System.Collections.Generic;
using System.Linq;
using PostFor.Services;

namespace PostFor
{
    public sealed class StartupAppItem
    {
        public string Name { get; set; }="";
        public string AppKey { get; set; } = "";
        public bool Enabled { get; set; }
        public string Command { get; set; }="";
        public string Source { get; set; }="";
        public string SourceKind { get; set; }="";
        public string SourcePath { get; set; }="";
        public string ValueName { get; set; }="";
        /// <summary>
        /// ImpactDisplay shows this "No confirmado" default as "Desconocido".
        /// </summary>
        public string Impact { get; set; } = "No confirmado";
        public string LastChecked { get; set; } = "";
        public string Details { get; set; }="";
        public bool IsModifiable { get; set; } = true;
        public bool RequiresAdmin { get; set; }
        /// <summary>
        /// Children of a "Group" item; SourceDisplay reads them.
        /// </summary>
        public List<StartupAppItem> Entries { get; set; } = new();

        /// <summary>
        /// Unlike StatusDisplay, a disabled entry reads "Desactivada" here even when it needs
        /// admin. The admin note applies only to enabled entries that cannot be modified.
        /// </summary>
        public string Status => !Enabled
            ? "Desactivada"
            : (RequiresAdmin && !IsModifiable)
                ? "Activada - requiere admin"
                : "Activada";

        /// <summary>
        /// Permission state wins over enabled state here. Enabled=false, RequiresAdmin=true and
        /// IsModifiable=false give "Requiere permisos" here but "Desactivada" from Status.
        /// </summary>
        public string StatusDisplay => RequiresAdmin && !IsModifiable
            ? "Requiere permisos"
            : Enabled ? "Activa" : "Desactivada";

        public string ImpactDisplay => Impact.Equals("No confirmado", System.StringComparison.OrdinalIgnoreCase)
            ? "Desconocido"
            : Impact;

        public string SourceDisplay
        {
            get
            {
                // The registry and folder kinds look for "HKLM" or "comun" in Source, ignoring
                // case. A group with several entries shows "Varias fuentes", with one entry it
                // recurses into that entry, and with none it shows "No confirmado". Unknown kinds
                // show Source itself, or "No confirmado" when Source is blank.
                return SourceKind switch
                {
                    "Registry" => Source.Contains("HKLM", System.StringComparison.OrdinalIgnoreCase) ? "Registro del sistema" : "Registro del usuario",
                    "StartupFolder" => Source.Contains("comun", System.StringComparison.OrdinalIgnoreCase) ? "Carpeta de inicio común" : "Carpeta de inicio",
                    "Task" => "Tarea programada", "StartupApproved" => "Configuración de Windows", "Policy" => "Política de Windows", "DisabledStore" => "Desactivada por PostFor", "KnownAppCandidate" => "Instalada; inicio disponible", "Group" => Entries.Count > 1 ? "Varias fuentes" : Entries.FirstOrDefault()?.SourceDisplay ?? "No confirmado", _ => string.IsNullOrWhiteSpace(Source) ? "No confirmado" : Source
                };
            }
        }

        /// <summary>
        /// Items that cannot be modified offer no toggle. They show the permission hint when admin
        /// is required and a details action otherwise.
        /// </summary>
        public string ActionText => IsModifiable
            ? Enabled ? "Desactivar" : "Activar"
            : RequiresAdmin ? "Requiere permisos" : "Ver detalles";

        /// <summary>
        /// Case-insensitive substring match on either the key or the name.
        /// </summary>
        public bool IsPostFor => AppKey.Contains("postfor", System.StringComparison.OrdinalIgnoreCase) || Name.Contains("postfor", System.StringComparison.OrdinalIgnoreCase);

        public string IconPath
        {
            get
            {
                // Key, name and command are joined and lowercased, and the first matching test
                // wins, so "desktop" is checked late. For example, name "OneDrive" with a command
                // containing "desktop" still yields the OneDrive icon. Riot and unmatched items go
                // to IconProvider.ResolveApp.
                var text=$"{AppKey} {Name} {Command}".ToLowerInvariant();
                return text.Contains("onedrive") ? "assets/icons/brands/onedrive.svg" : text.Contains("spotify") ? "assets/icons/brands/spotify.svg" : text.Contains("logitech")||text.Contains("lghub") ? "assets/icons/brands/logitech.svg" : text.Contains("edge") ? "assets/icons/brands/edge.svg" : text.Contains("riot") ? IconProvider.ResolveApp("riot",Name,"Inicio") : text.Contains("realtek")||text.Contains("rtkaud")?"assets/icons/system/audio.svg":text.Contains("securityhealth")||text.Contains("windows security")?"assets/icons/system/shield.svg":text.Contains("postfor") ? "assets/icons/system/control-panel.svg" : text.Contains("desktop") ? "assets/icons/system/monitor.svg" : IconProvider.ResolveApp(AppKey,Name,"Inicio");
            }
        }
    }
}
