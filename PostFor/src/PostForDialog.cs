/*
 * Static front door for the app's styled modal dialogs: it picks an owner window, builds a
 * PostForDialogWindow and returns the button the user chose. Prompt adds a text box and returns
 * the typed text. The Show overloads fill in a default title, buttons and icon, and all of them
 * funnel into ShowCore.
 */
using System.Linq;
using System.Windows;

namespace PostFor
{
    public static class PostForDialog
    {
        /// <summary>
        /// Returns the edited text only when OK is chosen; cancelling or closing the window returns
        /// initialValue unchanged.
        /// </summary>
        public static string Prompt(string message,string title,string initialValue="")
        {
            // Prefers the currently active window so the dialog sits over where the user is
            // working. It falls back to MainWindow and stays null when there is no Application.
            var owner=Application.Current?.Windows.OfType<Window>().FirstOrDefault(window=>window.IsActive)??Application.Current?.MainWindow;
            var dialog=new PostForDialogWindow(message,title,MessageBoxButton.OKCancel,MessageBoxImage.Question);
            dialog.EnableInput(initialValue);
            // Owner is set only for a visible window, because WPF rejects an owner that has not
            // been shown; otherwise the dialog opens unowned.
            if(owner is not null&&owner.IsVisible&&!ReferenceEquals(owner,dialog))dialog.Owner=owner;
            return dialog.ShowPostForDialog()==MessageBoxResult.OK?dialog.InputValue:initialValue;
        }
        public static MessageBoxResult Show(string message){ return Show(message,"PostFor",MessageBoxButton.OK,MessageBoxImage.Information); }
        public static MessageBoxResult Show(string message,string title){ return Show(message,title,MessageBoxButton.OK,MessageBoxImage.Information); }
        public static MessageBoxResult Show(string message,string title,MessageBoxButton buttons){ return Show(message,title,buttons,MessageBoxImage.Information); }
        public static MessageBoxResult Show(string message,string title,MessageBoxButton buttons,MessageBoxImage image){
            var owner=Application.Current?.Windows.OfType<Window>().FirstOrDefault(window=>window.IsActive)??Application.Current?.MainWindow;
            return ShowCore(owner,message,title,buttons,image);
        }
        /// <summary>
        /// Lets a caller choose the owner explicitly, but ShowCore still drops it when it is not
        /// visible.
        /// </summary>
        public static MessageBoxResult Show(Window owner,string message,string title,MessageBoxButton buttons,MessageBoxImage image)
        {
            return ShowCore(owner,message,title,buttons,image);
        }
        static MessageBoxResult ShowCore(Window? owner,string message,string title,MessageBoxButton buttons,MessageBoxImage image)
        {
            var dialog=new PostForDialogWindow(message,title,buttons,image);
            if(owner is not null&&owner.IsVisible&&!ReferenceEquals(owner,dialog))dialog.Owner=owner;
            return dialog.ShowPostForDialog();
        }
    }
}
