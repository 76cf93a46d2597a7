using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;
using Resto.Front.Api.SzamlazzInvocePlugin.Extensions;

namespace Resto.Front.Api.SzamlazzInvocePlugin.UI
{
    /// <summary>
    /// How the windows call the operations: away from the window's thread, and with every failure
    /// logged instead of thrown into the window.
    /// </summary>
    internal static class WindowCalls
    {
        /// <summary>
        /// Runs <paramref name="work"/> on a background thread, then <paramref name="done"/> with its
        /// result on the window's thread. A failing work is logged and gives done the default value,
        /// so the window never stays busy.
        /// </summary>
        public static void Run<T>(Window window, Func<T> work, Action<T> done)
        {
            var dispatcher = window.Dispatcher;
            Task.Run(() =>
            {
                T result;
                try
                {
                    result = work();
                }
                catch (Exception ex)
                {
                    PluginContext.Log.DebugError("A window's background call failed", ex);
                    result = default;
                }

                // A window closed in the meantime drops the answer: its dispatcher runs nothing more.
                dispatcher.BeginInvoke(new Action(() => done(result)));
            });
        }

        /// <summary>
        /// The operation's answer, or null after logging why there is none: the call threw, nothing
        /// came back, or the operation was refused. <paramref name="what"/> completes "Couldn't ...".
        /// </summary>
        public static T TryCall<T>(Func<CommonResponse<T>> call, string what)
            where T : BaseOperationData
        {
            CommonResponse<T> response;
            try
            {
                response = call();
            }
            catch (Exception ex)
            {
                PluginContext.Log.DebugError($"Couldn't {what}", ex);
                return null;
            }

            if (response?.IsSuccess == true && response.Response != null)
            {
                return response.Response;
            }

            PluginContext.Log.DebugError($"Couldn't {what}: {(response == null ? "no answer" : "refused")}", response?.Error);
            return null;
        }

        /// <summary>
        /// Shows a modal window through <paramref name="show"/> and returns what it gives. A window
        /// needs an STA thread: called from one, the window is shown there; otherwise on a thread of
        /// its own, which the caller waits for.
        /// </summary>
        public static T ShowDialog<T>(Func<T> show)
        {
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                return show();
            }

            var result = default(T);
            ExceptionDispatchInfo error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    try
                    {
                        result = show();
                    }
                    finally
                    {
                        // The thread's dispatcher would otherwise outlive the window.
                        Dispatcher.CurrentDispatcher.InvokeShutdown();
                    }
                }
                catch (Exception ex)
                {
                    // WPF's own failures too, the dispatcher's included: none may end the thread.
                    error = ExceptionDispatchInfo.Capture(ex);
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            thread.Join();

            // The caller handles a failure of the window as if it had been shown on its own thread.
            error?.Throw();
            return result;
        }
    }
}
