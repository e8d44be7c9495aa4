/*
 * Implements the dialog window behind PostForDialog: the constructor fills in the title, message,
 * icon and a row of buttons, then hands the window to the localization service. Each button
 * records its MessageBoxResult in a shared field and closes the dialog. ShowPostForDialog reads
 * that field after the modal loop ends. EnableInput reveals an optional text box whose content
 * becomes InputValue.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using PostFor.Services;

namespace PostFor
{
    public partial class PostForDialogWindow : Window
    {
        /// <summary>
        /// Stays Cancel when the window closes without a button click, for example through
        /// Close_Click. A Yes/No dialog closed that way therefore reports Cancel, not No.
        /// </summary>
        MessageBoxResult _result=MessageBoxResult.Cancel;
        public PostForDialogWindow(string message,string title,MessageBoxButton buttons,MessageBoxImage image)
        {
            InitializeComponent(); TitleText.Text=string.IsNullOrWhiteSpace(title)?"PostFor":title; MessageText.Text=message??""; ConfigureIcon(image); ConfigureButtons(buttons); AppLocalizationService.Current.Attach(this);
        }
        /// <summary>
        /// ShowDialog blocks until the window closes; its own bool result is ignored in favour of
        /// _result.
        /// </summary>
        public MessageBoxResult ShowPostForDialog(){ ShowDialog(); return _result; }
        /// <summary>
        /// Must be called before showing, since the focus handler hooks Loaded. Selecting all lets
        /// typing replace the initial value.
        /// </summary>
        public void EnableInput(string initialValue)
        {
            InputTextBox.Text = initialValue??""; InputTextBox.Visibility=Visibility.Visible;
            Loaded += (_,_) => { InputTextBox.Focus(); InputTextBox.SelectAll(); };
        }
        public string InputValue => InputTextBox.Text;
        void ConfigureIcon(MessageBoxImage image)
        {
            // Any image not listed, including Information and None, falls back to the violet "i"
            // style.
            var (glyph,color,bg)=image switch{MessageBoxImage.Error=>("×","#FF9BA8","#4A1822"),MessageBoxImage.Question=>("?","#A9D7FF","#123657"),MessageBoxImage.Warning=>("!","#FFD37A","#493415"),_=>("i","#CBBEFF","#2D1B69")};
            IconText.Text=glyph;IconText.Foreground=new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            // The background is tinted only when the icon sits directly inside a Border.
            if(IconText.Parent is Border b)b.Background=new SolidColorBrush((Color)ColorConverter.ConvertFromString(bg));
        }
        void ConfigureButtons(MessageBoxButton buttons)
        {
            // Buttons are appended in order, with the affirmative one last and marked default so
            // Enter picks it. The first button is the cancel button for Esc. With OK alone,
            // Aceptar is both default and cancel, so Enter and Esc both return OK.
            switch(buttons){case MessageBoxButton.OKCancel:AddButton("Cancelar",MessageBoxResult.Cancel,false,false,true);AddButton("Aceptar",MessageBoxResult.OK,true,true);break;case MessageBoxButton.YesNo:AddButton("No",MessageBoxResult.No,false,false,true);AddButton("Sí",MessageBoxResult.Yes,true,true);break;case MessageBoxButton.YesNoCancel:AddButton("Cancelar",MessageBoxResult.Cancel,false,false,true);AddButton("No",MessageBoxResult.No,false);AddButton("Sí",MessageBoxResult.Yes,true,true);break;default:AddButton("Aceptar",MessageBoxResult.OK,true,true,true);break;}
        }
        void AddButton(string label,MessageBoxResult result,bool primary,bool isDefault=false,bool isCancel=false)
        {
            var button=new Button{Content=label,MinWidth=108,Height=40,Margin=new Thickness(8,0,0,0),Padding=new Thickness(18,7,18,7),FontSize=13,FontWeight=FontWeights.SemiBold,IsDefault=isDefault,IsCancel=isCancel,Background=new SolidColorBrush((Color)ColorConverter.ConvertFromString(primary?"#7138F4":"#132D49")),BorderBrush=new SolidColorBrush((Color)ColorConverter.ConvertFromString(primary?"#A66BFF":"#315B82"))};
            // Setting DialogResult on a modal window closes it, ending ShowDialog after _result
            // has been stored.
            button.Click+=(_,_)=>{_result=result;DialogResult=true;};ButtonsPanel.Children.Add(button);
        }
        void Close_Click(object sender, RoutedEventArgs e) => Close();
        /// <summary>
        /// DragMove is called only while the left button is down, because it throws otherwise.
        /// </summary>
        void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e){ if(e.LeftButton==MouseButtonState.Pressed)DragMove(); }
    }
}
