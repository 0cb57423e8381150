/*
 * Entry point. The XAML compiler, which would generate Main, cannot run in this build
 * (DISABLE_XAML_GENERATED_MAIN), so Main does what the generated one does: it sets up the COM
 * wrappers, then starts WinUI on this STA thread, gives it a synchronisation context backed by the
 * thread's dispatcher queue, so awaits resume on the UI thread, and creates the App.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace ZenneDor.App;

public static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(p =>
        {
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
    }
}
