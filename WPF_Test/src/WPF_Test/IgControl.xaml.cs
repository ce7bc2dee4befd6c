/*
 * Provides a WPF user control whose inputs are six dependency properties: two strings, a bool flag
 * and three commands, so that XAML can bind them. The XAML part of the control, loaded by
 * InitializeComponent, uses these values. Each getter and setter only forwards to
 * GetValue/SetValue, so bindings, styles and animations all act on the same stored value.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WPF_Test
{
    /// <summary>
    /// Interaction logic for IgControl.xaml
    /// </summary>
    public partial class IgControl : UserControl
    {
        public string TargetIg
        {
            get { return (string)GetValue(TargetIgProperty); }
            set { SetValue(TargetIgProperty, value); }
        }
        public string OtherIg
        {
            get { return (string)GetValue(OtherIgProperty); }
            set { SetValue(OtherIgProperty, value); }
        }
        public bool CanControl
        {
            get { return (bool)GetValue(CanControlProperty); }
            set { SetValue(CanControlProperty, value); }
        }
        public ICommand OnFive
        {
            get { return (ICommand)GetValue(OnFiveProperty); }
            set { SetValue(OnFiveProperty, value); }
        }
        public ICommand OnPointFive
        {
            get { return (ICommand)GetValue(OnPointFiveProperty); }
            set { SetValue(OnPointFiveProperty, value); }
        }
        public ICommand Off
        {
            get { return (ICommand)GetValue(OffProperty); }
            set { SetValue(OffProperty, value); }
        }

        public IgControl()
        {
            InitializeComponent();
            // This is set as a local value, because CanControl is registered without metadata and
            // so defaults to false. A value or binding written where the control is used is
            // applied after construction and replaces it.
            this.CanControl = true;
        }

        public static readonly DependencyProperty TargetIgProperty = DependencyProperty.Register("TargetIg", typeof(string), typeof(IgControl));
        public static readonly DependencyProperty OtherIgProperty = DependencyProperty.Register("OtherIg", typeof(string), typeof(IgControl));
        public static readonly DependencyProperty CanControlProperty = DependencyProperty.Register("CanControl", typeof(bool), typeof(IgControl));
        /// <summary>
        /// The three command properties default to null until bound.
        /// </summary>
        public static readonly DependencyProperty OnFiveProperty = DependencyProperty.Register("OnFive", typeof(ICommand), typeof(IgControl), new UIPropertyMetadata(null));
        public static readonly DependencyProperty OnPointFiveProperty = DependencyProperty.Register("OnPointFive", typeof(ICommand), typeof(IgControl), new UIPropertyMetadata(null));
        public static readonly DependencyProperty OffProperty = DependencyProperty.Register("Off", typeof(ICommand), typeof(IgControl), new UIPropertyMetadata(null));

    }
}
