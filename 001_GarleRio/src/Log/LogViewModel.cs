/*
 * Collects log messages into an observable list that the log window binds to. Messages arrive from
 * the shared KeeperEndpoint's event and, when bridge config has Debug on, from System.Diagnostics
 * trace output. Each message is queued to the UI dispatcher before being appended, so callers on
 * any thread may use OnLogMessage. The clear and export commands require a non-empty list; export
 * writes a three-column CSV to a path chosen in a save dialog. Dispose must be called to unhook
 * the endpoint's event and remove the global trace listener, because both otherwise keep this view
 * model referenced.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Input;
using GarleRio.Service;
using GarleRio.UI;
using BrivaLin;
using BrivaLin.Data;

namespace GarleRio.Log
{
    public class LogViewModel : ContainerViewModel
    {
        /// <summary>
        /// Null unless the config has Debug on; the null-conditional call in Dispose covers that
        /// case.
        /// </summary>
        private BridgeTraceListener _traceListener;

        public LogViewModel(IServiceResolver container) : 
            base(container)
        {
            LogItems = new ObservableCollection<LogItem>();

            // The shared endpoint's event holds a reference to this instance until Dispose unsubscribes.
            KeeperEndpoint.LogMessageEvent += OnLogMessage;
            // HasLogItems is the CanExecute check for both commands, so clear and export are
            // offered only while the list has items.
            ClearLogCommand = new CommandHandler(ClearLog, HasLogItems);
            ExportCommand = new CommandHandler(ExportLog, HasLogItems);

            try
            {
                // Any failure while reading config is swallowed and leaves trace capture off;
                // endpoint messages still reach the list.
                var config = BridgeConfig.GetBridgeConfig();
                if (config?.Debug == true)
                {
                    _traceListener = new BridgeTraceListener((message, category) =>
                    {
                        // A category is prefixed with ": ": category "Sync" and message "done"
                        // give "Sync: done". A null or empty category passes the message through
                        // unchanged.
                        OnLogMessage(SeverityLevel.Info, (string.IsNullOrEmpty(category) ? "" : category + ": ") + message);
                    });
                }
            }
            catch 
            {
                // IGNORE
            }
        }

        public ObservableCollection<LogItem> LogItems { get; }
        public ICommand ClearLogCommand { get; }
        public ICommand ExportCommand { get; }

        private void ClearLog()
        {
            LogItems.Clear();
        }

        private void ExportLog()
        {
            // Nothing is written when the dialog returns a null or empty path.
            var filePath = MsgBoxService.DisplaySaveDialog("Save Log to File", "CSV file|*.csv", "NorraRaLog");

            if (!string.IsNullOrEmpty(filePath))
            {
                try
                {
                    using (var sw = new StreamWriter(filePath))
                    {
                        sw.WriteLine("Date/Time,Severity,Message");
                        foreach (var item in LogItems)
                        {
                            // Commas in the message become semicolons so each row keeps three
                            // columns: "a, b" is written as "a; b". The date and the severity use
                            // their default ToString formats.
                            sw.WriteLine("{0},{1},{2}",
                                item.EventDateTime.ToString(),
                                item.Severity.ToString(),
                                item.Message.Replace(",", ";"));
                        }
                    }
                }
                catch (System.Exception exc)
                {
                    // Any write failure is reported in an error box showing the exception text;
                    // the log list is left unchanged.
                    var info = new ResultMessage
                    {
                        MsgType = KPLib.kpMessageType.ERROR,
                        Msg = "Error",
                        MsgData = exc.Message
                    };

                    MsgBoxService.ShowInfo(info, MessageBoxButtons.OK);
                }
            }
        }

        private bool HasLogItems()
        {
            return LogItems.Count > 0;
        }

        public override void Dispose()
        {
            // The endpoint's event is unhooked and the trace listener disposed before base disposal
            // runs.
            KeeperEndpoint.LogMessageEvent -= OnLogMessage;
            _traceListener?.Dispose();

            base.Dispose();
        }

        private void OnLogMessage(SeverityLevel level, string message)
        {
            // BeginInvoke only queues the append, so the item shows up after this call returns;
            // this needs Application.Current to exist.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                var item = new LogItem
                {
                    EventDateTime = System.DateTime.Now,
                    Message = message,
                    Severity = level
                };
                LogItems.Add(item);
            }));
        }
    }

    /// <summary>
    /// Adds itself to the global Trace.Listeners when constructed and removes itself on Dispose.
    /// Every write is forwarded to the callback as a (message, category) pair.
    /// </summary>
    internal class BridgeTraceListener : TraceListener
    {
        private System.Action<string, string> _callback;

        public BridgeTraceListener(System.Action<string, string> callback)
        {
            _callback = callback;
            System.Diagnostics.Trace.Listeners.Add(this);
        }

        public override void Write(string message, string category)
        {
            _callback?.Invoke(message, category);
        }
        public override void WriteLine(string message, string category)
        {
            // WriteLine appends "\n" and goes through Write, so each line arrives as one callback
            // whose text ends in a newline.
            Write(message + "\n", category);
        }

        public override void Write(string message)
        {
            // Writes without a category pass null, which the view model treats as no prefix.
            Write(message, null);
        }
        public override void WriteLine(string message)
        {
            Write(message + "\n");
        }

        protected override void Dispose(bool disposing)
        {
            // The callback is cleared before removal, so a write that arrives during teardown is
            // dropped by the null-conditional Invoke.
            _callback = null;
            System.Diagnostics.Trace.Listeners.Remove(this);
            base.Dispose(disposing);
        }
    }
}
