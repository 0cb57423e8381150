/*
 * Keeps one file-tile template in step with a FileItemViewModel. It takes the template's elements
 * by connection id and pushes the item's properties onto them, some directly and some through
 * Converters methods. Updates come as full passes (Update, DataContextChanged, NOT_PHASED),
 * list-container passes (ProcessBindings, 1 << phase) and per-property refreshes from
 * PropertyChanged (DATA_CHANGED). Each pass sets plain values at once but queues converter calls
 * in PendingFunctionBindings, and CompleteUpdate drains that queue at the end. Connect must store
 * the elements before any pass.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using ZenneDor.Core;

namespace ZenneDor.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// MainWindow_obj146_Bindings
    /// </summary>
    private partial class MainWindow_obj146_Bindings : global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IXamlBindScopeDiagnostics, global::Microsoft.UI.Xaml.Markup.IComponentConnector, IMainWindow_Bindings
    {
        /// <summary>
        /// Holds the item's PropertyChanged subscription for the binding object through a
        /// WeakReference, so the event source does not keep the binding object alive; once the
        /// target is gone it stops forwarding changes.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2506")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private class MainWindow_obj146_BindingsTracking
        {
            /// <summary>
            /// Cleared once the target is found collected, after which TryGetBindingObject always
            /// returns null.
            /// </summary>
            private global::System.WeakReference<MainWindow.MainWindow_obj146_Bindings> weakRefToBindingObj;

            /// <summary>
            /// Only a weak reference to obj is kept here; no listener is attached until
            /// UpdateChildListeners_ is given an item.
            /// </summary>
            public MainWindow_obj146_BindingsTracking(MainWindow.MainWindow_obj146_Bindings obj)
            {
                weakRefToBindingObj = new global::System.WeakReference<MainWindow.MainWindow_obj146_Bindings>(obj);
            }

            /// <summary>
            /// Returns the live binding object or null. When the target has been collected it
            /// clears the reference before calling ReleaseAllListeners; that call comes back here,
            /// finds the reference null and stops, so the recursion ends after one step.
            /// </summary>
            public MainWindow.MainWindow_obj146_Bindings TryGetBindingObject()
            {
                MainWindow.MainWindow_obj146_Bindings bindingObj = null;
                if (weakRefToBindingObj != null)
                {
                  weakRefToBindingObj.TryGetTarget(out bindingObj);
                  if (bindingObj == null)
                  {
                    weakRefToBindingObj = null;
                    ReleaseAllListeners();
                  }
                }
                return bindingObj;
            }

            /// <summary>
            /// Passing null only detaches PropertyChanged_ from the current dataRoot; dataRoot
            /// keeps its value until SetDataRoot or UpdateChildListeners_ replaces it with another
            /// item.
            /// </summary>
            public void ReleaseAllListeners()
            {
                UpdateChildListeners_(null);
            }

            /// <summary>
            /// Routes a change on the item to the matching Update_ method with DATA_CHANGED, then
            /// runs the converter calls those methods queued. Example: a change to "Thumbnail"
            /// calls Update_Thumbnail, whose mask includes DATA_CHANGED, so the Image source is
            /// replaced.
            /// </summary>
            public void PropertyChanged_(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
            {
                MainWindow.MainWindow_obj146_Bindings bindings = TryGetBindingObject();
                if (bindings != null)
                {
                    string propertyName = e.PropertyName;
                    // A sender that is not a FileItemViewModel leaves item null, so no property is
                    // read, though CompleteUpdate still runs whatever is queued.
                    var item = sender as FileItemViewModel;
                    // A null or empty name means any property may have changed, so all seven
                    // tracked properties are re-read.
                    if (string.IsNullOrEmpty(propertyName))
                    {
                       if (item != null)
                       {
                        bindings.Update_ThumbSize(item.ThumbSize, DATA_CHANGED);
                        bindings.Update_Subtitle(item.Subtitle, DATA_CHANGED);
                        bindings.Update_SubtitleVisibility(item.SubtitleVisibility, DATA_CHANGED);
                        bindings.Update_Entry(item.Entry, DATA_CHANGED);
                        bindings.Update_TagColor(item.TagColor, DATA_CHANGED);
                        bindings.Update_Thumbnail(item.Thumbnail, DATA_CHANGED);
                        bindings.Update_ThumbnailBadge(item.ThumbnailBadge, DATA_CHANGED);
                        }
                    }
                    else
                    {
                        // FolderLabel, MetadataLabel, SearchPath and the Entry's FullName have no
                        // case, so a change to one of them alone does not reach the tile; unlisted
                        // names fall through to CompleteUpdate only.
                        switch (propertyName)
                        {
                            case "ThumbSize":
                              if (item != null)
                              {
                                bindings.Update_ThumbSize(item.ThumbSize, DATA_CHANGED);
                              }
                              break;
                            case "Subtitle":
                              if (item != null)
                              {
                                bindings.Update_Subtitle(item.Subtitle, DATA_CHANGED);
                              }
                              break;
                            case "SubtitleVisibility":
                              if (item != null)
                              {
                                bindings.Update_SubtitleVisibility(item.SubtitleVisibility, DATA_CHANGED);
                              }
                              break;
                            case "Entry":
                              if (item != null)
                              {
                                bindings.Update_Entry(item.Entry, DATA_CHANGED);
                              }
                              break;
                            case "TagColor":
                              if (item != null)
                              {
                                bindings.Update_TagColor(item.TagColor, DATA_CHANGED);
                              }
                              break;
                            case "Thumbnail":
                              if (item != null)
                              {
                                bindings.Update_Thumbnail(item.Thumbnail, DATA_CHANGED);
                              }
                              break;
                            case "ThumbnailBadge":
                              if (item != null)
                              {
                                bindings.Update_ThumbnailBadge(item.ThumbnailBadge, DATA_CHANGED);
                              }
                              break;
                        }
                    }
                    // Runs once after the switch so converter calls queued by the refresh, such as
                    // TileWidth and ThumbHeight after a ThumbSize change, execute with
                    // DATA_CHANGED.
                    bindings.CompleteUpdate(DATA_CHANGED);
                }
            }

            /// <summary>
            /// Moves the PropertyChanged subscription: it first unhooks the current dataRoot, then,
            /// for a non-null obj, makes obj the data root and hooks it. Because unhooking comes
            /// before hooking, calling this twice with the same item leaves exactly one
            /// subscription.
            /// </summary>
            public void UpdateChildListeners_(FileItemViewModel obj)
            {
                MainWindow.MainWindow_obj146_Bindings bindings = TryGetBindingObject();
                if (bindings != null)
                {
                    if (bindings.dataRoot != null)
                    {
                        bindings.dataRoot.PropertyChanged -= PropertyChanged_;
                    }
                    if (obj != null)
                    {
                        bindings.dataRoot = obj;
                        obj.PropertyChanged += PropertyChanged_;
                    }
                }
            }
        }

        /// <summary>
        /// Set by a full update or by phase 0 of ProcessBindings; Initialize skips its update while
        /// it is true, and StopTracking clears it.
        /// </summary>
        private bool initialized = false;
        /// <summary>
        /// Phase flag for refreshes triggered by PropertyChanged; bit 30 keeps it apart from the 1
        /// &lt;&lt; 0 bit that ProcessBindings uses for phase 0.
        /// </summary>
        private const int DATA_CHANGED = (1 << 30);

        /// <summary>
        /// Makes sure the root Border's DataContextChanged handler is removed only once, on the
        /// first phase-0 pass, after which the list drives updates through ProcessBindings.
        /// </summary>
        private bool removedDataContextHandler = false;

        /// <summary>
        /// Queue of converter calls for the current pass. Each call has a fixed key, so queuing the
        /// same call twice only overwrites it.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, InvokeFunctionDelegate> PendingFunctionBindings = new System.Collections.Generic.Dictionary<string ,InvokeFunctionDelegate> ();
        /// <summary>
        /// Each queued entry receives the phase bits of the pass that drains it.
        /// </summary>
        private delegate void InvokeFunctionDelegate(int phase);
        /// <summary>
        /// MainWindow_obj146_Bindings
        /// </summary>
        public MainWindow_obj146_Bindings()
        {
            // The tracking object refers back to this instance only weakly.
            bindingsTracking = new MainWindow_obj146_BindingsTracking(this);
        }

        /// <summary>
        /// Disable
        /// </summary>
        public void Disable(int lineNumber, int columnNumber)
        {
            // Each recognised position pair switches off one target property, and from then on the
            // matching Update_ or Invoke_ method never writes it. Pairs that are not listed change
            // nothing, and the flags are set here but never cleared.
            if (lineNumber == 180 && columnNumber == 53) { isobj147WidthDisabled = true; }
            else if (lineNumber == 201 && columnNumber == 44) { isobj148TextDisabled = true; }
            else if (lineNumber == 202 && columnNumber == 44) { isobj148VisibilityDisabled = true; }
            else if (lineNumber == 203 && columnNumber == 44) { isobj149TextDisabled = true; }
            else if (lineNumber == 205 && columnNumber == 44) { isobj149VisibilityDisabled = true; }
            else if (lineNumber == 206 && columnNumber == 44) { isobj150TextDisabled = true; }
            else if (lineNumber == 206 && columnNumber == 167) { isobj150ToolTipDisabled = true; }
            else if (lineNumber == 206 && columnNumber == 212) { isobj150VisibilityDisabled = true; }
            else if (lineNumber == 207 && columnNumber == 44) { isobj151TextDisabled = true; }
            else if (lineNumber == 207 && columnNumber == 82) { isobj151VisibilityDisabled = true; }
            else if (lineNumber == 195 && columnNumber == 71) { isobj152TextDisabled = true; }
            else if (lineNumber == 196 && columnNumber == 48) { isobj152MaxLinesDisabled = true; }
            else if (lineNumber == 197 && columnNumber == 48) { isobj152TextWrappingDisabled = true; }
            else if (lineNumber == 198 && columnNumber == 48) { isobj152ForegroundDisabled = true; }
            else if (lineNumber == 199 && columnNumber == 48) { isobj152ToolTipDisabled = true; }
            else if (lineNumber == 182 && columnNumber == 44) { isobj153SourceDisabled = true; }
            else if (lineNumber == 183 && columnNumber == 44) { isobj153WidthDisabled = true; }
            else if (lineNumber == 184 && columnNumber == 44) { isobj153HeightDisabled = true; }
            else if (lineNumber == 188 && columnNumber == 45) { isobj154VisibilityDisabled = true; }
            else if (lineNumber == 189 && columnNumber == 80) { isobj155TextDisabled = true; }
        }

        /// <summary>
        /// Connect
        /// </summary>
        public void Connect(int connectionId, object target)
        {
            // Stores each template element under its connection id. The root Border (146) is held
            // weakly and the others strongly; unknown ids are ignored. Every setter call below
            // writes to these fields.
            switch(connectionId)
            {
            case 146:
                obj146 = new global::System.WeakReference(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target));
                break;
            case 147:
                obj147 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 148:
                obj148 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 149:
                obj149 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 150:
                obj150 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 151:
                obj151 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 152:
                obj152 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 153:
                obj153 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                break;
            case 154:
                obj154 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 155:
                obj155 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            default:
                break;
            }
        }

        /// <summary>
        /// GetBindingConnector(int connectionId, object target)
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2506")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
        {
            // No connection id yields a connector, so callers always get null.
            global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
            return returnValue;
        }

        /// <summary>
        /// DataContextChangedHandler - event handler for the data context change of the control.
        /// </summary>
        public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
        {
            // SetDataRoot returns false for a null DataContext, so clearing the context releases
            // the item's listener but leaves the tile showing its last values.
            if (SetDataRoot(args.NewValue))
            {
                Update();
            }
        }

        /// <summary>
        /// ProcessBindings - legacy function to support bindings inside a DataTemplates
        /// that are set through the ListView.ItemTemplate property.
        /// </summary>
        public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
        {
            // Bridges the container-content-changing event to the phased overload; nextPhase stays
            // -1, so the container is not asked to call back for a later phase.
            int nextPhase = -1;
            ProcessBindings(args.Item, args.ItemIndex, (int)args.Phase, out nextPhase);
            return nextPhase;
        }

        /// <summary>
        /// ResetTemplate - legacy function to reset the template bindings that are set
        /// within the DataTemplate, and are set via the ListView.ItemTemplate property.
        /// </summary>
        public void ResetTemplate()
        {
            // Resetting the template only drops the PropertyChanged subscription; element values
            // are overwritten by the next pass.
            Recycle();
        }

        /// <summary>
        /// ProcessBindings - executes all the phased {Binding} statements inside
        /// of a DataTemplate.
        /// </summary>
        public void ProcessBindings(object item, int itemIndex, int phase, out int nextPhase)
        {
            // nextPhase is -1 on every path, so each container gets a single pass.
            nextPhase = -1;
            switch(phase)
            {
            case 0:
                nextPhase = -1;
                this.SetDataRoot(item);
                // The list now sets the data root directly, so the DataContextChanged route is
                // removed once to avoid a second full update for the same item.
                if (!removedDataContextHandler)
                {
                    removedDataContextHandler = true;
                    // obj146 is held weakly; if the Border is already gone there is nothing to
                    // detach.
                    var element = obj146.Target as global::Microsoft.UI.Xaml.Controls.Border;
                    if (element != null)
                    {
                        element.DataContextChanged -= DataContextChangedHandler;
                    }
                }
                initialized = true;
                break;
            default:
                break;
            }
            // Turns the phase number into its bit: phase 0 becomes 1 << 0 = 1, which every mask in
            // this class includes, so the whole tile is filled. Update_ also moves the
            // PropertyChanged subscription to this item.
            Update_(global::WinRT.CastExtensions.As<FileItemViewModel>(item), (1 << (int)phase));
        }

        /// <summary>
        /// Recycle - resets all the event handlers and references to the template's items when they are
        /// recycled and re-used with another data backing object.
        /// </summary>
        public void Recycle()
        {
            // Detaches from the item's PropertyChanged so that a recycled container is not
            // refreshed by its former item.
            bindingsTracking.ReleaseAllListeners();
        }

        /// <summary>
        /// Initialize
        /// </summary>
        public void Initialize()
        {
            // Skips the full pass when phase 0 or an earlier Update has already filled the tile.
            if (!initialized)
            {
                Update();
            }
        }

        /// <summary>
        /// Update
        /// </summary>
        public void Update()
        {
            // NOT_PHASED passes every mask in this class, including the masks that leave out
            // DATA_CHANGED for FolderLabel, MetadataLabel, SearchPath and FullName.
            Update_(dataRoot, NOT_PHASED);
            initialized = true;
        }

        public void StopTracking()
        {
            // Clearing initialized makes the next Initialize run a full update again.
            bindingsTracking.ReleaseAllListeners();
            initialized = false;
        }

        /// <summary>
        /// DisconnectUnloadedObject
        /// </summary>
        public void DisconnectUnloadedObject(int connectionId)
        {
            // No element in this template can be disconnected, so any call throws
            // ArgumentException.
            throw new global::System.ArgumentException("No unloadable elements to disconnect.");
        }

        /// <summary>
        /// SetDataRoot
        /// </summary>
        public bool SetDataRoot(object newDataRoot)
        {
            // Old listeners go first so the previous item can no longer push changes. A null root
            // returns false, which tells DataContextChangedHandler to skip the update; any other
            // value is cast to FileItemViewModel.
            bindingsTracking.ReleaseAllListeners();
            if (newDataRoot != null)
            {
                this.dataRoot = global::WinRT.CastExtensions.As<FileItemViewModel>(newDataRoot);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false with 0 only when there is no data root; the converter invocations then
        /// return without writing anything.
        /// </summary>
        private bool TryGet_ThumbSize(out int val)
        {
            FileItemViewModel obj;
            if (TryGet_(out obj) && obj != null)
            {
                val = obj.ThumbSize;
                return true;
            }
            val = default(int);
            return false;
        }

        /// <summary>
        /// Always succeeds, even when dataRoot is null; callers test for null themselves.
        /// </summary>
        private bool TryGet_(out FileItemViewModel val)
        {
            val = this.dataRoot;
            return true;
        }

        /// <summary>
        /// As with the other TryGet_ readers, false means there is no data root, not an empty
        /// label; a null or empty FolderLabel still returns true and reaches NonEmptyToVisible.
        /// </summary>
        private bool TryGet_FolderLabel(out string val)
        {
            FileItemViewModel obj;
            if (TryGet_(out obj) && obj != null)
            {
                val = obj.FolderLabel;
                return true;
            }
            val = default(string);
            return false;
        }

        private bool TryGet_MetadataLabel(out string val)
        {
            FileItemViewModel obj;
            if (TryGet_(out obj) && obj != null)
            {
                val = obj.MetadataLabel;
                return true;
            }
            val = default(string);
            return false;
        }

        private bool TryGet_SearchPath(out string val)
        {
            FileItemViewModel obj;
            if (TryGet_(out obj) && obj != null)
            {
                val = obj.SearchPath;
                return true;
            }
            val = default(string);
            return false;
        }

        /// <summary>
        /// Two-level read that fails when either dataRoot or its Entry is null; FolderNameLines and
        /// FolderNameWrapping then leave MaxLines and TextWrapping unchanged.
        /// </summary>
        private bool TryGet_Entry_IsFolder(out bool val)
        {
            global::ZenneDor.Core.FileEntry obj;
            if (TryGet_Entry(out obj) && obj != null)
            {
                val = obj.IsFolder;
                return true;
            }
            val = default(bool);
            return false;
        }

        private bool TryGet_Entry(out global::ZenneDor.Core.FileEntry val)
        {
            FileItemViewModel obj;
            if (TryGet_(out obj) && obj != null)
            {
                val = obj.Entry;
                return true;
            }
            val = default(global::ZenneDor.Core.FileEntry);
            return false;
        }

        /// <summary>
        /// Returns true even for a null TagColor, so a queued LabelBrush call receives null.
        /// </summary>
        private bool TryGet_TagColor(out string val)
        {
            FileItemViewModel obj;
            if (TryGet_(out obj) && obj != null)
            {
                val = obj.TagColor;
                return true;
            }
            val = default(string);
            return false;
        }

        private bool TryGet_ThumbnailBadge(out string val)
        {
            FileItemViewModel obj;
            if (TryGet_(out obj) && obj != null)
            {
                val = obj.ThumbnailBadge;
                return true;
            }
            val = default(string);
            return false;
        }

        // Callback invocation for functions.
        private void Invoke_ZenneDor_App_Converters_M_TileWidth_2192451255(int phase)
        {
            // Runs from CompleteUpdate. It re-reads ThumbSize instead of using the value given to
            // Update_ThumbSize, calls Converters.TileWidth and writes the result to the obj147
            // panel's Width. The mask is tested again with the phase CompleteUpdate received.
            int p0;
            if (!TryGet_ThumbSize(out p0))
            {
                return;
            }
            double result = Converters.TileWidth(p0);
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                if(!isobj147WidthDisabled)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Width(obj147, result);
                }
            }
        }

        // Callback invocation for functions.
        private void Invoke_ZenneDor_App_Converters_M_NonEmptyToVisible_1974925632(int phase)
        {
            // The folder-label visibility is written only on phase 0 or NOT_PHASED; under
            // DATA_CHANGED alone the result is computed but not set.
            string p0;
            if (!TryGet_FolderLabel(out p0))
            {
                return;
            }
            global::Microsoft.UI.Xaml.Visibility result = Converters.NonEmptyToVisible(p0);
            if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
            {
                if(!isobj148VisibilityDisabled)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj148, result);
                }
            }
        }

        // Callback invocation for functions.
        private void Invoke_ZenneDor_App_Converters_M_NonEmptyToVisible_1777149159(int phase)
        {
            // Same flow for the metadata label's visibility on obj149.
            string p0;
            if (!TryGet_MetadataLabel(out p0))
            {
                return;
            }
            global::Microsoft.UI.Xaml.Visibility result = Converters.NonEmptyToVisible(p0);
            if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
            {
                if(!isobj149VisibilityDisabled)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj149, result);
                }
            }
        }

        // Callback invocation for functions.
        private void Invoke_ZenneDor_App_Converters_M_NonEmptyToVisible_1997360975(int phase)
        {
            // Same flow for the search path's visibility on obj150.
            string p0;
            if (!TryGet_SearchPath(out p0))
            {
                return;
            }
            global::Microsoft.UI.Xaml.Visibility result = Converters.NonEmptyToVisible(p0);
            if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
            {
                if(!isobj150VisibilityDisabled)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj150, result);
                }
            }
        }

        // Callback invocation for functions.
        private void Invoke_ZenneDor_App_Converters_M_FolderNameLines_1871569031(int phase)
        {
            // MaxLines and TextWrapping of the name TextBlock obj152 both come from
            // Entry.IsFolder, each through its own converter and queue key.
            bool p0;
            if (!TryGet_Entry_IsFolder(out p0))
            {
                return;
            }
            int result = Converters.FolderNameLines(p0);
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                if(!isobj152MaxLinesDisabled)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_MaxLines(obj152, result);
                }
            }
        }

        // Callback invocation for functions.
        private void Invoke_ZenneDor_App_Converters_M_FolderNameWrapping_1871569031(int phase)
        {
            bool p0;
            if (!TryGet_Entry_IsFolder(out p0))
            {
                return;
            }
            global::Microsoft.UI.Xaml.TextWrapping result = Converters.FolderNameWrapping(p0);
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                if(!isobj152TextWrappingDisabled)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_TextWrapping(obj152, result);
                }
            }
        }

        // Callback invocation for functions.
        private void Invoke_ZenneDor_App_Converters_M_LabelBrush_870930547(int phase)
        {
            // The Foreground of the name text comes from LabelBrush applied to TagColor.
            string p0;
            if (!TryGet_TagColor(out p0))
            {
                return;
            }
            global::Microsoft.UI.Xaml.Media.Brush result = Converters.LabelBrush(p0);
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                if(!isobj152ForegroundDisabled)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Foreground(obj152, result, null);
                }
            }
        }

        // Callback invocation for functions.
        private void Invoke_ZenneDor_App_Converters_M_ThumbHeight_2192451255(int phase)
        {
            // The Image height goes through ThumbHeight, while its width is the raw ThumbSize
            // written in Update_ThumbSize.
            int p0;
            if (!TryGet_ThumbSize(out p0))
            {
                return;
            }
            double result = Converters.ThumbHeight(p0);
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                if(!isobj153HeightDisabled)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Height(obj153, result);
                }
            }
        }

        // Callback invocation for functions.
        private void Invoke_ZenneDor_App_Converters_M_NonEmptyToVisible_659216769(int phase)
        {
            // The obj154 Border's visibility comes from ThumbnailBadge via NonEmptyToVisible; this
            // one also accepts DATA_CHANGED.
            string p0;
            if (!TryGet_ThumbnailBadge(out p0))
            {
                return;
            }
            global::Microsoft.UI.Xaml.Visibility result = Converters.NonEmptyToVisible(p0);
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                if(!isobj154VisibilityDisabled)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj154, result);
                }
            }
        }

        /// <summary>
        /// Runs every queued converter call once with the given phase bits.
        /// </summary>
        private void CompleteUpdate(int phase)
        {
            // Reset the update limiter set of objects.
            var dictContent = PendingFunctionBindings;
            // Swapping in a new dictionary before invoking means a call that queues more work
            // writes to the new one, not to the collection being enumerated; those later entries
            // wait for the next CompleteUpdate.
            PendingFunctionBindings = new System.Collections.Generic.Dictionary<string, InvokeFunctionDelegate> ();
            foreach(var entry in dictContent.Values)
            {
                entry(phase);
            }
        }

        // Update the given item.
        private void Update_(FileItemViewModel obj, int phase)
        {
            // Always moves the PropertyChanged subscription to obj first; with a null obj this
            // only unhooks the old item.
            bindingsTracking.UpdateChildListeners_(obj);
            if (obj != null)
            {
                // Three masks split the work: ThumbSize and the seven tracked properties also
                // accept DATA_CHANGED, while the three labels are filled only on phase 0 or
                // NOT_PHASED. Example: the list's phase-0 value 1 passes all three tests;
                // DATA_CHANGED alone would skip the labels.
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    Update_ThumbSize(obj.ThumbSize, phase);
                }
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    Update_FolderLabel(obj.FolderLabel, phase);
                    Update_MetadataLabel(obj.MetadataLabel, phase);
                    Update_SearchPath(obj.SearchPath, phase);
                }
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    Update_Subtitle(obj.Subtitle, phase);
                    Update_SubtitleVisibility(obj.SubtitleVisibility, phase);
                    Update_Entry(obj.Entry, phase);
                    Update_TagColor(obj.TagColor, phase);
                    Update_Thumbnail(obj.Thumbnail, phase);
                    Update_ThumbnailBadge(obj.ThumbnailBadge, phase);
                }
            }
            // All nine converter calls are queued here whatever the values and even when obj is
            // null, so a full pass always recomputes them; each Invoke_ re-reads its input and
            // returns early when there is no data root.
            Update_ZenneDor_App_Converters_M_TileWidth_2192451255(phase);
            Update_ZenneDor_App_Converters_M_NonEmptyToVisible_1974925632(phase);
            Update_ZenneDor_App_Converters_M_NonEmptyToVisible_1777149159(phase);
            Update_ZenneDor_App_Converters_M_NonEmptyToVisible_1997360975(phase);
            Update_ZenneDor_App_Converters_M_FolderNameLines_1871569031(phase);
            Update_ZenneDor_App_Converters_M_FolderNameWrapping_1871569031(phase);
            Update_ZenneDor_App_Converters_M_LabelBrush_870930547(phase);
            Update_ZenneDor_App_Converters_M_ThumbHeight_2192451255(phase);
            Update_ZenneDor_App_Converters_M_NonEmptyToVisible_659216769(phase);
            // Drains the queue once, after every direct setter has run.
            CompleteUpdate(phase);
        }

        // Update the ThumbSize.
        private void Update_ThumbSize(int obj, int phase)
        {
            // Queues both the tile-width and thumbnail-height converters, then writes ThumbSize
            // unchanged as the Image width. Example: ThumbSize 96 sets obj153 Width from 96
            // directly, while obj147 Width and obj153 Height wait for TileWidth(96) and
            // ThumbHeight(96) in CompleteUpdate.
            Update_ZenneDor_App_Converters_M_TileWidth_2192451255(phase);
            Update_ZenneDor_App_Converters_M_ThumbHeight_2192451255(phase);
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                if(!isobj153WidthDisabled)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Width(obj153, obj);
                }
            }
        }
        // Update the ZenneDor.App.Converters.M_TileWidth(int, array) function binding.
        private void Update_ZenneDor_App_Converters_M_TileWidth_2192451255(int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                if(!isobj147WidthDisabled)
                {
                    // Assigning by key means the second queuing from Update_ after
                    // Update_ThumbSize replaces the first, so TileWidth runs once per pass.
                    PendingFunctionBindings["ZenneDor_App_Converters_M_TileWidth_2192451255"] = Invoke_ZenneDor_App_Converters_M_TileWidth_2192451255;
                }
            }
        }
        // Update the FolderLabel.
        private void Update_FolderLabel(string obj, int phase)
        {
            // The visibility converter is queued only for a non-null label, but the Text setter
            // receives the value either way, null included.
            if (obj != null)
            {
                Update_ZenneDor_App_Converters_M_NonEmptyToVisible_1974925632(phase);
            }
            if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
            {
                if(!isobj148TextDisabled)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj148, obj, null);
                }
            }
        }
        // Update the ZenneDor.App.Converters.M_NonEmptyToVisible(object, array) function binding.
        private void Update_ZenneDor_App_Converters_M_NonEmptyToVisible_1974925632(int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
            {
                if(!isobj148VisibilityDisabled)
                {
                    PendingFunctionBindings["ZenneDor_App_Converters_M_NonEmptyToVisible_1974925632"] = Invoke_ZenneDor_App_Converters_M_NonEmptyToVisible_1974925632;
                }
            }
        }
        // Update the MetadataLabel.
        private void Update_MetadataLabel(string obj, int phase)
        {
            // Same rule for MetadataLabel: Text always, visibility converter only for a non-null
            // value.
            if (obj != null)
            {
                Update_ZenneDor_App_Converters_M_NonEmptyToVisible_1777149159(phase);
            }
            if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
            {
                if(!isobj149TextDisabled)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj149, obj, null);
                }
            }
        }
        // Update the ZenneDor.App.Converters.M_NonEmptyToVisible(object, array) function binding.
        private void Update_ZenneDor_App_Converters_M_NonEmptyToVisible_1777149159(int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
            {
                if(!isobj149VisibilityDisabled)
                {
                    PendingFunctionBindings["ZenneDor_App_Converters_M_NonEmptyToVisible_1777149159"] = Invoke_ZenneDor_App_Converters_M_NonEmptyToVisible_1777149159;
                }
            }
        }
        // Update the SearchPath.
        private void Update_SearchPath(string obj, int phase)
        {
            // SearchPath feeds both the obj150 text and its tooltip with the same string; only a
            // non-null value queues the visibility converter here.
            if (obj != null)
            {
                Update_ZenneDor_App_Converters_M_NonEmptyToVisible_1997360975(phase);
            }
            if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
            {
                if(!isobj150TextDisabled)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj150, obj, null);
                }
                if(!isobj150ToolTipDisabled)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(obj150, obj, null);
                }
            }
        }
        // Update the ZenneDor.App.Converters.M_NonEmptyToVisible(object, array) function binding.
        private void Update_ZenneDor_App_Converters_M_NonEmptyToVisible_1997360975(int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
            {
                if(!isobj150VisibilityDisabled)
                {
                    PendingFunctionBindings["ZenneDor_App_Converters_M_NonEmptyToVisible_1997360975"] = Invoke_ZenneDor_App_Converters_M_NonEmptyToVisible_1997360975;
                }
            }
        }
        // Update the Subtitle.
        private void Update_Subtitle(string obj, int phase)
        {
            // Subtitle text and its visibility are two separate item properties; neither is
            // derived from the other here.
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                if(!isobj151TextDisabled)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj151, obj, null);
                }
            }
        }
        // Update the SubtitleVisibility.
        private void Update_SubtitleVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                if(!isobj151VisibilityDisabled)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj151, obj);
                }
            }
        }
        // Update the Entry.
        private void Update_Entry(global::ZenneDor.Core.FileEntry obj, int phase)
        {
            // A null Entry skips Name, IsFolder and FullName entirely, so obj152 keeps whatever
            // name and tooltip it last received.
            if (obj != null)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    Update_Entry_Name(obj.Name, phase);
                    Update_Entry_IsFolder(obj.IsFolder, phase);
                }
                // The FullName tooltip is refreshed only on phase 0 or NOT_PHASED; an Entry change
                // reported through PropertyChanged updates the name and folder layout but not the
                // tooltip.
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    Update_Entry_FullName(obj.FullName, phase);
                }
            }
        }
        // Update the Entry.Name property binding
        private void Update_Entry_Name(string obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                if(!isobj152TextDisabled)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj152, obj, null);
                }
            }
        }
        // Update the Entry.IsFolder property binding
        private void Update_Entry_IsFolder(bool obj, int phase)
        {
            // IsFolder is not written to any element; it only queues the two converters that set
            // the name's line count and wrapping.
            Update_ZenneDor_App_Converters_M_FolderNameLines_1871569031(phase);
            Update_ZenneDor_App_Converters_M_FolderNameWrapping_1871569031(phase);
        }
        // Update the ZenneDor.App.Converters.M_FolderNameLines(bool, array) function binding.
        private void Update_ZenneDor_App_Converters_M_FolderNameLines_1871569031(int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                if(!isobj152MaxLinesDisabled)
                {
                    PendingFunctionBindings["ZenneDor_App_Converters_M_FolderNameLines_1871569031"] = Invoke_ZenneDor_App_Converters_M_FolderNameLines_1871569031;
                }
            }
        }
        // Update the ZenneDor.App.Converters.M_FolderNameWrapping(bool, array) function binding.
        private void Update_ZenneDor_App_Converters_M_FolderNameWrapping_1871569031(int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                if(!isobj152TextWrappingDisabled)
                {
                    PendingFunctionBindings["ZenneDor_App_Converters_M_FolderNameWrapping_1871569031"] = Invoke_ZenneDor_App_Converters_M_FolderNameWrapping_1871569031;
                }
            }
        }
        // Update the TagColor.
        private void Update_TagColor(string obj, int phase)
        {
            // Only a non-null colour queues LabelBrush here. On a PropertyChanged refresh a null
            // TagColor leaves the current Foreground in place, while a full pass queues LabelBrush
            // anyway from Update_.
            if (obj != null)
            {
                Update_ZenneDor_App_Converters_M_LabelBrush_870930547(phase);
            }
        }
        // Update the ZenneDor.App.Converters.M_LabelBrush(object, array) function binding.
        private void Update_ZenneDor_App_Converters_M_LabelBrush_870930547(int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                if(!isobj152ForegroundDisabled)
                {
                    PendingFunctionBindings["ZenneDor_App_Converters_M_LabelBrush_870930547"] = Invoke_ZenneDor_App_Converters_M_LabelBrush_870930547;
                }
            }
        }
        // Update the Entry.FullName property binding
        private void Update_Entry_FullName(string obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
            {
                if(!isobj152ToolTipDisabled)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(obj152, obj, null);
                }
            }
        }
        // Update the Thumbnail.
        private void Update_Thumbnail(global::Microsoft.UI.Xaml.Media.ImageSource obj, int phase)
        {
            // The thumbnail image is set directly, with no converter, on every kind of pass.
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                if(!isobj153SourceDisabled)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Image_Source(obj153, obj, null);
                }
            }
        }
        // Update the ZenneDor.App.Converters.M_ThumbHeight(int, array) function binding.
        private void Update_ZenneDor_App_Converters_M_ThumbHeight_2192451255(int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                if(!isobj153HeightDisabled)
                {
                    PendingFunctionBindings["ZenneDor_App_Converters_M_ThumbHeight_2192451255"] = Invoke_ZenneDor_App_Converters_M_ThumbHeight_2192451255;
                }
            }
        }
        // Update the ThumbnailBadge.
        private void Update_ThumbnailBadge(string obj, int phase)
        {
            // A null badge still reaches the obj155 Text setter. On a PropertyChanged refresh,
            // though, it does not queue the obj154 visibility converter, so the Border keeps its
            // last visibility until a full pass.
            if (obj != null)
            {
                Update_ZenneDor_App_Converters_M_NonEmptyToVisible_659216769(phase);
            }
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                if(!isobj155TextDisabled)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj155, obj, null);
                }
            }
        }
        // Update the ZenneDor.App.Converters.M_NonEmptyToVisible(object, array) function binding.
        private void Update_ZenneDor_App_Converters_M_NonEmptyToVisible_659216769(int phase)
        {
            // Unlike the three label visibilities, the badge visibility accepts DATA_CHANGED, so
            // badge changes reported through PropertyChanged reach the Border.
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                if(!isobj154VisibilityDisabled)
                {
                    PendingFunctionBindings["ZenneDor_App_Converters_M_NonEmptyToVisible_659216769"] = Invoke_ZenneDor_App_Converters_M_NonEmptyToVisible_659216769;
                }
            }
        }
    }
}
