/*
 * The other half of the file-tile binding class in MainWindow.TileBinding.cs: the template's elements
 * by connection id (Border 146 › StackPanel 147, TextBlocks 148–152, Image 153, Border 154,
 * TextBlock 155), the per-target Disabled flags, the data root and its tracking object, the
 * NOT_PHASED pass flag, the setters every Update_ and Invoke_ method writes through, and the
 * IMainWindow_Bindings interface the class implements.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace ZenneDor.App;

public sealed partial class MainWindow : Window
{
    private interface IMainWindow_Bindings
    {
        void Initialize();
        void Update();
        void StopTracking();
        void DisconnectUnloadedObject(int connectionId);
    }

    private partial class MainWindow_obj146_Bindings
    {
        /// <summary>
        /// Full passes (Update) use bit 31, apart from DATA_CHANGED and the 1 &lt;&lt; phase bits.
        /// </summary>
        private const int NOT_PHASED = (1 << 31);

        private FileItemViewModel dataRoot;
        private MainWindow_obj146_BindingsTracking bindingsTracking;

        // The root Border is held weakly; the others are the tile's inner elements.
        private global::System.WeakReference obj146;
        private StackPanel obj147;
        private TextBlock obj148;
        private TextBlock obj149;
        private TextBlock obj150;
        private TextBlock obj151;
        private TextBlock obj152;
        private Image obj153;
        private Border obj154;
        private TextBlock obj155;

        private static bool isobj147WidthDisabled = false;
        private static bool isobj148TextDisabled = false;
        private static bool isobj148VisibilityDisabled = false;
        private static bool isobj149TextDisabled = false;
        private static bool isobj149VisibilityDisabled = false;
        private static bool isobj150TextDisabled = false;
        private static bool isobj150ToolTipDisabled = false;
        private static bool isobj150VisibilityDisabled = false;
        private static bool isobj151TextDisabled = false;
        private static bool isobj151VisibilityDisabled = false;
        private static bool isobj152TextDisabled = false;
        private static bool isobj152MaxLinesDisabled = false;
        private static bool isobj152TextWrappingDisabled = false;
        private static bool isobj152ForegroundDisabled = false;
        private static bool isobj152ToolTipDisabled = false;
        private static bool isobj153SourceDisabled = false;
        private static bool isobj153WidthDisabled = false;
        private static bool isobj153HeightDisabled = false;
        private static bool isobj154VisibilityDisabled = false;
        private static bool isobj155TextDisabled = false;

        /// <summary>
        /// One pass for the given phase on the current data root; there is never a later phase.
        /// </summary>
        public bool ProcessBinding(uint phase)
        {
            Update_(dataRoot, 1 << (int)phase);
            return false;
        }
    }

    private static class XamlBindingSetters
    {
        public static void Set_Microsoft_UI_Xaml_FrameworkElement_Width(FrameworkElement obj, double value) => obj.Width = value;

        public static void Set_Microsoft_UI_Xaml_FrameworkElement_Height(FrameworkElement obj, double value) => obj.Height = value;

        public static void Set_Microsoft_UI_Xaml_UIElement_Visibility(UIElement obj, Visibility value) => obj.Visibility = value;

        public static void Set_Microsoft_UI_Xaml_Controls_TextBlock_MaxLines(TextBlock obj, int value) => obj.MaxLines = value;

        public static void Set_Microsoft_UI_Xaml_Controls_TextBlock_TextWrapping(TextBlock obj, TextWrapping value) => obj.TextWrapping = value;

        public static void Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(TextBlock obj, string value, string targetNullValue)
            => obj.Text = value ?? targetNullValue ?? "";

        public static void Set_Microsoft_UI_Xaml_Controls_TextBlock_Foreground(TextBlock obj, Brush value, string targetNullValue)
        {
            if (value == null && targetNullValue != null)
                value = (Brush)global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(Brush), targetNullValue);
            obj.Foreground = value;
        }

        public static void Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(DependencyObject obj, object value, string targetNullValue)
            => ToolTipService.SetToolTip(obj, value ?? targetNullValue);

        public static void Set_Microsoft_UI_Xaml_Controls_Image_Source(Image obj, ImageSource value, string targetNullValue)
        {
            if (value == null && targetNullValue != null)
                value = (ImageSource)global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(ImageSource), targetNullValue);
            obj.Source = value;
        }
    }
}
