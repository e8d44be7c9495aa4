/*
 * Handles installing and opening catalog items. It builds preview and catalog texts, asks for an
 * app's install folder and saves it as a preference, installs a batch with winget, and launches
 * installed apps. The install loop reads the same preferences that TryConfigureAppInstallation
 * saves. Each package runs inside a safe-change transaction, and the transaction is completed or
 * failed depending on a rescan. Apps and components share the code path, told apart by membership
 * in _components. After the batch, the window views and counters are refreshed once.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using PostFor.Models;

namespace PostFor;

public partial class MainWindow : Window
{
    /// <summary>
    /// The catalog's official page, trimmed; callers check it against their allow-lists.
    /// </summary>
    private static string ResolveCatalogPageUrl(AppCatalogItem item) => item.OfficialUrl?.Trim() ?? "";

    /// <summary>
    /// Each line shows the winget id when there is one, otherwise the source label, then the
    /// status. The compatibility text is added only when present.
    /// </summary>
    private string BuildAppPreview(List<AppCatalogItem> selected)
    {
        if (selected.Count == 0) return "No hay aplicaciones seleccionadas.";

        var builder = new StringBuilder();
        builder.AppendLine($"Aplicaciones seleccionadas: {selected.Count}");
        builder.AppendLine();
        foreach (var app in selected)
        {
            var source = string.IsNullOrWhiteSpace(app.WingetId) ? app.SourceLabel : "Winget " + app.WingetId;
            var compatibility = string.IsNullOrWhiteSpace(app.CompatibilityStatus) ? "" : " / " + app.CompatibilityStatus;
            builder.AppendLine($"- {app.Name} — {source} — {app.Status}{compatibility}");
        }

        // TrimEnd drops the final line break left by the last AppendLine.
        return builder.ToString().TrimEnd();
    }

    private string BuildCatalogsText()
    {
        // Reports for each catalog file whether it was found. A missing file is described as
        // falling back to the built-in list.
        static string FileState(string path) => File.Exists(path)
            ? $"{path} (encontrado)"
            : $"{path} (no encontrado: se usa la lista integrada)";

        var builder = new StringBuilder();
        builder.AppendLine("Catálogos locales:");
        builder.AppendLine("- Aplicaciones: " + FileState(_applicationsPath));
        builder.AppendLine("- Componentes: " + FileState(_componentsPath));
        builder.AppendLine("- Fuentes de controladores: " + FileState(_driverSourcesPath));
        builder.AppendLine();
        builder.AppendLine($"Aplicaciones cargadas: {_apps.Count}");
        builder.AppendLine($"Componentes cargados: {_components.Count}");
        builder.AppendLine($"Fuentes de controladores: {_driverSources.Count}");
        builder.AppendLine();
        builder.AppendLine("Fuentes oficiales de controladores:");
        foreach (var source in _driverSources)
            builder.AppendLine($"- {source.Vendor}: {source.OfficialUrl}");
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Asks for the install folder of one app before installing it. The answer is saved in the
    /// app's install preference and passed to winget as --location. False means cancelled.
    /// </summary>
    private bool TryConfigureAppInstallation(AppCatalogItem item)
    {
        var preferences = _localPreferencesService.Preferences;
        preferences.ApplicationInstallPreferences.TryGetValue(item.Id, out var preference);
        var defaultRoot = preferences.DefaultApplicationInstallRoot;
        // The initial folder comes from the app's saved location if it has one, otherwise from the
        // default root plus the app name. For example, "D:\Apps" and "7-Zip" give "D:\Apps\7-Zip".
        // With neither, the field starts empty.
        var initial = !string.IsNullOrWhiteSpace(preference?.InstallLocation)
            ? preference!.InstallLocation
            : string.IsNullOrWhiteSpace(defaultRoot) ? "" : Path.Combine(defaultRoot, item.Name);

        var dialog = new PostForDialogWindow(
            $"Carpeta de instalación para {item.Name}.\n\nDéjala vacía para que el instalador elija la ubicación. Algunos instaladores no permiten cambiarla.",
            "Instalar " + item.Name,
            MessageBoxButton.OKCancel,
            MessageBoxImage.Question);
        dialog.EnableInput(initial);
        // The dialog only gets an owner when the window is visible.
        if (IsVisible) dialog.Owner = this;
        // Any answer other than OK cancels, and nothing is saved.
        if (dialog.ShowPostForDialog() != MessageBoxResult.OK) return false;

        // Surrounding quotes are removed, so a pasted "D:\Apps\Tool" becomes D:\Apps\Tool.
        var location = dialog.InputValue.Trim().Trim('"').Trim();
        // A blank answer is allowed. A relative path such as "Apps\Tool", or one with invalid
        // characters, is rejected and nothing is installed.
        if (!string.IsNullOrWhiteSpace(location) &&
            (!Path.IsPathFullyQualified(location) || location.IndexOfAny(Path.GetInvalidPathChars()) >= 0))
        {
            PostForDialog.Show("La carpeta indicada no es una ruta completa válida. No se instaló nada.", "Carpeta no válida", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // The preference is saved even when the folder is blank. A blank saved value then tells
        // the install loop to let the installer choose.
        preference ??= new AppInstallPreference();
        preference.InstallLocation = location;
        preferences.ApplicationInstallPreferences[item.Id] = preference;
        _localPreferencesService.SavePreferences(preferences);
        WriteLog(string.IsNullOrWhiteSpace(location)
            ? $"[Apps] {item.Name}: ubicación decidida por el instalador."
            : $"[Apps] {item.Name}: ubicación de instalación elegida por el usuario.");
        return true;
    }

    /// <summary>
    /// Installs each item with winget and then trusts the rescan, not the exit code, to decide
    /// whether it is installed. One failed item does not stop the rest of the batch.
    /// </summary>
    private async Task InstallCatalogItemsCoreAsync(List<AppCatalogItem> items, string label)
    {
        // An empty batch only shows a notice. It starts no transaction and writes no history.
        if (items.Count == 0)
        {
            PostForDialog.Show("No hay elementos seleccionados que puedan instalarse.", AppName, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Checked once before anything runs. Each later item is checked again inside the loop.
        if (!EnsureGameSafeOperationAvailable("instalación de " + label)) return;

        // The winget path is resolved once and reused for the whole batch.
        var winget = await ResolveWingetExecutableAsync();
        if (string.IsNullOrWhiteSpace(winget))
        {
            PostForDialog.Show(
                "PostFor no encontró el instalador oficial incluido con App Installer de Microsoft. Instala o actualiza App Installer desde Microsoft Store y vuelve a intentarlo.",
                "Falta el instalador oficial de Microsoft",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            WriteLog($"[{label}] Instalación detenida: Winget no está disponible.");
            return;
        }

        var results = new List<string>();
        var installedCount = 0;
        for (var index = 0; index < items.Count; index++)
        {
            // Items run one at a time in list order. Stopping at a game leaves the later items out
            // of the results list.
            var item = items[index];
            // A game may start in the middle of a batch; the remaining items then wait.
            if (index > 0 && !EnsureGameSafeOperationAvailable("instalación de " + item.Name))
            {
                results.Add($"{item.Name}: aplazado (juego en curso)");
                break;
            }

            // Reference membership in _components decides the history module and whether the
            // rescan also verifies with winget.
            var isComponent = _components.Contains(item);
            var module = isComponent ? "Componentes" : "Aplicaciones";
            StatusText.Text = $"Instalando {item.Name} ({index + 1}/{items.Count})...";

            // The id goes straight into the command line, so only word characters, dots, hyphens
            // and plus signs are allowed. "Microsoft.VisualStudioCode" passes, and an id with a
            // space or a quote is blocked.
            if (string.IsNullOrWhiteSpace(item.WingetId) || !Regex.IsMatch(item.WingetId, @"^[\w.\-+]+$"))
            {
                results.Add($"{item.Name}: bloqueado (sin identificador oficial válido)");
                WriteHistory(module, "Instalar " + item.Name, "Bloqueado", "El identificador de Winget no es válido.");
                continue;
            }

            // Exact match on the winget source, with agreements accepted and no prompts, so the
            // install runs unattended.
            var arguments = $"install --id {item.WingetId} --exact --source winget --accept-source-agreements --accept-package-agreements --disable-interactivity --silent";
            var preferences = _localPreferencesService.Preferences;
            preferences.ApplicationInstallPreferences.TryGetValue(item.Id, out var preference);
            // The folder chosen for the app wins, also when it was left blank so the installer
            // decides; an app never configured goes under the default root when one is set.
            var location = preference is not null
                ? preference.InstallLocation
                : !isComponent && !string.IsNullOrWhiteSpace(preferences.DefaultApplicationInstallRoot)
                    ? Path.Combine(preferences.DefaultApplicationInstallRoot, string.Concat(item.Name.Split(Path.GetInvalidFileNameChars())).Trim())
                    : "";
            // Quotes are removed and trailing backslashes trimmed. Under Windows command-line
            // parsing, a backslash before the closing quote would escape it, so "D:\Apps\" is
            // passed as --location "D:\Apps".
            if (!string.IsNullOrWhiteSpace(location))
                arguments += $" --location \"{location.Replace("\"", "").TrimEnd('\\')}\"";
            // A scope is added only for the exact values "user" or "machine". Anything else leaves
            // the choice to winget.
            if (preference?.InstallScope is "user" or "machine")
                arguments += " --scope " + preference.InstallScope;

            // Each install is a safe change, so the newest one confirmed here can be undone from
            // the safety centre.
            SafeChangeTransaction change;
            try
            {
                // WasInstalledBefore records the status before winget runs, so the transaction
                // knows whether the package existed already.
                change = await _safeChangeTransactionService.BeginAsync(new SafeChangeRequest
                {
                    Module = module,
                    Action = "Instalar " + item.Name,
                    Description = "Winget " + item.WingetId + ".",
                    Items = [new SafeChangeItem { Id = item.Id, Name = item.Name, Kind = "WingetPackage", Source = "winget", SourceReference = item.WingetId, WasInstalledBefore = item.Status.StartsWith("Instalad", StringComparison.OrdinalIgnoreCase) }]
                });
            }
            catch (Services.GameSafeModeOperationBlockedException)
            {
                // A game-safe block while opening the transaction stops the rest of the batch, the
                // same way as the check at the top of the loop.
                results.Add($"{item.Name}: aplazado (juego en curso)");
                break;
            }

            int exitCode;
            string output;
            try
            {
                (exitCode, output) = await RunProcessWithExitCodeAsync(winget, arguments, 1800);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                exitCode = -1;
                output = ex.Message;
                WriteLog($"[{label}] Winget no pudo instalar {item.Name}: {ex}");
            }

            // The rescan sets Status. The installed result below is read from it, not from the
            // exit code.
            await RescanCatalogItemAsync(item, verifyWithWinget: isComponent);
            var installed = item.Status.StartsWith("Instalad", StringComparison.OrdinalIgnoreCase);
            if (installed)
            {
                installedCount++;
                // Only apps are recorded as installed by PostFor. Components are not.
                if (!isComponent) RecordApplicationInstalledByPostFor(item.Id);
            }

            var installedItem = change.Items[0];
            // The chained assignment sets both InstalledAfter and Verified to the rescan result.
            installedItem.InstalledAfter = installedItem.Verified = installed;
            installedItem.InstalledVersion = installed ? item.InstalledVersion : "";
            if (installed)
                await _safeChangeTransactionService.CompleteAsync(change, change.Items);
            else
                await _safeChangeTransactionService.MarkFailedAsync(change, item.Name + " no aparece instalado después de Winget.", $"Código de salida {exitCode}.");

            // For example, exit code 0 with no installed status gives "Pendiente de confirmar",
            // and a nonzero code with no installed status gives "Error".
            var result = installed ? "Instalado" : exitCode == 0 ? "Pendiente de confirmar" : "Error";
            var tail = output.Trim();
            // Keeps the last 400 characters, where winget's final messages are, so the history
            // entry stays short.
            if (tail.Length > 400) tail = tail[^400..];
            WriteHistory(module, "Instalar " + item.Name, result, $"Winget {item.WingetId}, código de salida {exitCode}. {tail}".Trim());
            WriteLog($"[{label}] {item.Name}: {result} (código {exitCode}).");
            results.Add($"{item.Name}: {result.ToLowerInvariant()}");
        }

        // Views and counters are refreshed once, after the whole batch, rather than after each
        // item.
        UpdateComponentFamilySummaries();
        RefreshApplicationsView();
        RefreshComponentsView();
        UpdateCatalogCounters();
        RefreshManualInstallations();
        StatusText.Text = $"Instalación terminada: {installedCount} de {items.Count} confirmados.";

        // The warning icon appears whenever fewer items were confirmed than were requested.
        // Postponed items and items that never ran count as unconfirmed too.
        PostForDialog.Show(
            $"Instalación de {label} terminada.\n\n{string.Join("\n", results)}\n\nPostFor confirma cada instalación revisando Windows después de instalar.",
            "Instalación terminada",
            MessageBoxButton.OK,
            installedCount == items.Count ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>
    /// Starts the detected executable with its launch arguments. A missing file triggers one
    /// rescan before giving up, because the app may have moved or updated itself.
    /// </summary>
    private async Task LaunchInstalledAppAsync(AppCatalogItem item)
    {
        // A local function, so the second call reads the path and arguments that the rescan may
        // have just updated. A non-blank path that exists must also pass
        // IsAllowedLaunchExecutable.
        bool CanLaunch() =>
            !string.IsNullOrWhiteSpace(item.ExecutablePath) &&
            File.Exists(item.ExecutablePath) &&
            IsAllowedLaunchExecutable(item.ExecutablePath, item.Id, item.LaunchArguments);

        if (!CanLaunch())
        {
            // Rescans without winget verification, and only when the first check failed.
            await RescanCatalogItemAsync(item, false);
        }

        if (!CanLaunch())
        {
            PostForDialog.Show(
                $"PostFor no encontró el ejecutable de {item.Name}. Puede que se haya desinstalado o movido.",
                "Aplicación no encontrada",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            WriteHistory("Aplicaciones", "Abrir " + item.Name, "No encontrado", "No se encontró un ejecutable permitido.");
            return;
        }

        try
        {
            // Runs through the shell in the executable's own folder. A path with no folder gives
            // an empty working directory.
            Process.Start(new ProcessStartInfo(item.ExecutablePath, item.LaunchArguments)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(item.ExecutablePath) ?? ""
            });
            WriteLog($"[Apps] Aplicación abierta: {item.Name} ({item.ExecutablePath})");
            WriteHistory("Aplicaciones", "Abrir " + item.Name, "Abierto", item.ExecutablePath);
        }
        catch (Exception ex)
        {
            WriteLog($"[Apps] No se pudo abrir {item.Name}: {ex}");
            WriteHistory("Aplicaciones", "Abrir " + item.Name, "Error", ex.Message);
            PostForDialog.Show($"No se pudo abrir {item.Name}.", "Aplicación", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
