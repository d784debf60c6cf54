/*
 * Keeps one observable list of error, upload, download, print and license notifications for a
 * connection, which a NotificationWindow binds to, and drives printing, PDF download and preview
 * of incoming print jobs. Each Create method styles the popup and passes its notification to
 * AddNotification. AddNotification inserts it on the window's dispatcher, wires its Dismiss to
 * remove it again, and raises change events for the derived count properties. Print jobs are
 * fetched through IPrinterJob.DownloadAsync before use, and DownloadInvoked is checked first so a
 * fetched job is not fetched again. The constructor subscribes to the connection's printer and
 * info events, which feed notifications in from outside.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using DcvWpf;
using System.Linq;
using System.Windows.Input;
using System.ComponentModel;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.IO.Packaging;
using System.Windows.Xps.Packaging;
using System.IO;
using System.Printing;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using AppStream.Log;
using System.Windows;

namespace ViewerApp
{
    public class NotificationManager : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private readonly Logger logger = new Logger("");

        public ObservableCollection<Notification> NotificationsList { get; private set; }
        /// <summary>
        /// Static event, so subscribers hear from every manager instance; AddNotification raises it
        /// with empty args before doing any dispatcher work.
        /// </summary>
        public static event EventHandler<MainWindow.NewNotificationArgs> NewNotification;

        /// <summary>
        /// Lock object the constructor registers with WPF for NotificationsList.
        /// </summary>
        private object sync = new object();
        /// <summary>
        /// Each read builds a new CommandRelay bound to the matching private method, passing the
        /// property name along with it.
        /// </summary>
        public ICommand TriggerUploadsVisibility { get { return new CommandRelay(UploadsVisibilityTrigger, nameof(TriggerUploadsVisibility)); } }
        public ICommand TriggerDownloadsVisibility { get { return new CommandRelay(DownloadsVisibilityTrigger, nameof(TriggerDownloadsVisibility)); } }
        public ICommand TriggerPrintsVisibility { get { return new CommandRelay(PrintsVisibilityTrigger, nameof(TriggerPrintsVisibility)); } }
        public ICommand PrintAllCommand { get { return new CommandRelay(PrintAllTrigger, nameof(PrintAllCommand)); } }

        public ICommand DiscardAllCommand { get { return new CommandRelay(DiscardAllTrigger, nameof(DiscardAllCommand)); } }

        /// <summary>
        /// Like the other setters here, it raises PropertyChanged on every assignment without
        /// comparing old and new values.
        /// </summary>
        public Visibility PopupVisibility { get => _popupVisibility; private set { _popupVisibility = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PopupVisibility))); } }
        public Visibility _popupVisibility = Visibility.Hidden;

        public bool IsDownloadInProgress { get => _isDownloadInProgress; private set { _isDownloadInProgress = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDownloadInProgress))); } }
        private bool _isDownloadInProgress;

        public bool IsPrintInProgress { get => _isPrintInProgress; private set { _isPrintInProgress = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPrintInProgress))); } }
        private bool _isPrintInProgress;

        public DataTemplate PopUpIcon { get => _popupIcon; private set { _popupIcon = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PopUpIcon))); } }
        public Brush PopupBackground { get => _popupBackground; private set { _popupBackground = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PopupBackground))); } }
        /// <summary>
        /// Resolved when the manager is constructed, so Application.Current must already hold a
        /// "Blue" resource by then.
        /// </summary>
        public Brush _popupBackground = (Brush)System.Windows.Application.Current.FindResource("Blue");
        private DataTemplate _popupIcon;

        /// <summary>
        /// The toggle commands flip this flag and then copy it onto the Hide flag of every
        /// notification of the matching type.
        /// </summary>
        public bool UploadsHidden { get => _uploadsHidden; set { _uploadsHidden = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UploadsHidden))); } }
        private bool _uploadsHidden;

        public bool DownloadsHidden { get => _downloadsHidden; set { _downloadsHidden = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DownloadsHidden))); } }
        private bool _downloadsHidden;
        public bool PrintsHidden { get => _printsHidden; set { _printsHidden = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PrintsHidden))); } }
        private bool _printsHidden;
        private IDcvConnection currentConnection;

        /// <summary>
        /// Evaluated on each read; CountsChanged raises its change event so bindings pick up a
        /// switch between the "Error" and "Blue" brushes.
        /// </summary>
        public Brush NotificationColor
        {
            get
            {
                if (ErrorsCount > 0)
                {
                    return (Brush)System.Windows.Application.Current.FindResource("Error");
                }
                return (Brush)System.Windows.Application.Current.FindResource("Blue");
            }
        }
        /// <summary>
        /// No counts are stored; each read scans the list with a type test, and bindings only
        /// refresh when CountsChanged is raised.
        /// </summary>
        public int NotificationsCount { get => NotificationsList.Count(); }

        public int DownloadsCount { get => NotificationsList.Count(x => x is DownloadNotification); }

        public int UploadsCount { get => NotificationsList.Count(x => x is UploadNotification); }

        public int PrintsCount { get => NotificationsList.Count(x => x is PrintNotification); }

        public int ErrorsCount { get => NotificationsList.Count(x => x is ErrorNotification); }

        /// <summary>
        /// Created with the manager; its Dispatcher is the one that every list change, popup update
        /// and dialog in this class is marshalled to.
        /// </summary>
        internal NotificationWindow Window = new NotificationWindow();

        /// <summary>
        /// Wires the window to this manager and subscribes to the connection's print jobs and info
        /// changes, so the connection's Printer and Info must be set.
        /// </summary>
        public NotificationManager(IDcvConnection currentConnection)
        {
            this.currentConnection = currentConnection;
            NotificationsList = new ObservableCollection<Notification>();
            Window.DataContext = this;
            // Registers sync as the lock that WPF's binding system takes when it accesses the
            // collection.
            BindingOperations.EnableCollectionSynchronization(NotificationsList, sync);
            currentConnection.Printer.NewPrintJobArrived += Printer_PrintJobArrived;
            // Captured by the handler below, so the current idle warning can be dismissed once the
            // warning time is cleared.
            Notification idleTimeoutNotification = null;
            // Shows a license notice at once if the status calls for one; the result may be null.
            var licenseNotification = CreateLicenseNotification(currentConnection.Info.LicenseStatus);
            currentConnection.Info.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(currentConnection.Info.ClosureTimeIdleWarningUTC))
                {
                    // A null warning time means no idle disconnect is pending, so any shown
                    // warning is taken down.
                    if (currentConnection.Info.ClosureTimeIdleWarningUTC == null)
                    {
                        idleTimeoutNotification?.Dismiss();
                        idleTimeoutNotification = null;
                    }
                    else
                    {
                        // The UTC time is converted to local time and printed with the current
                        // culture's short time pattern, for example 14:30 or 2:30 PM.
                        var date = currentConnection.Info.ClosureTimeIdleWarningUTC.Value.ToLocalTime();
                        idleTimeoutNotification = CreateError(
                            $"Your connection is idle and is going to be disconnected at {date.ToString(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern)}", true);
                    }
                }
                else if (e.PropertyName == nameof(currentConnection.Info.LicenseStatus))
                {
                    // dismiss old license notification and show new one
                    licenseNotification?.Dismiss();
                    // This may store null when the new status needs no notice; the ?. on the
                    // dismiss above covers that case next time.
                    licenseNotification = CreateLicenseNotification(currentConnection.Info.LicenseStatus);
                }
            };
        }

        /// <summary>
        /// Writes each page of the sequence into a new XPS document in the given package through a
        /// visuals collator. Pages wider than tall are rotated a quarter turn with a matching
        /// portrait media size, so every written page is portrait. The document comes back open,
        /// and the caller closes it.
        /// </summary>
        private XpsDocument CreateXpsDocumentRotated(FixedDocumentSequence xpsDocSeq, Package package, string path)
        {
            XpsDocument doc = new XpsDocument(package, System.IO.Packaging.CompressionOption.Fast, path);
            var writer = XpsDocument.CreateXpsDocumentWriter(doc);
            var visualsCollator = writer.CreateVisualsCollator();
            int pc = 0;
            foreach (DocumentReference documentRef in xpsDocSeq.References)
            {
                // Passing false lets already-loaded documents and pages be reused instead of
                // reloaded.
                foreach (PageContent pageContent in documentRef.GetDocument(false).Pages)
                {
                    var page = pageContent.GetPageRoot(false);

                    var width = page.Width;
                    var height = page.Height;

                    var printTicket = new PrintTicket();
                    var v = new ContainerVisual();

                    // Lays the page out at its own size before it is written as a visual.
                    page.Measure(new Size(width, height));
                    page.Arrange(new Rect(new Point(), new Size(width, height)));
                    page.UpdateLayout();

                    if (height < width)
                    {
                        // The matrix maps (x, y) to (height - y, x). For a 1100x850 page, (0,0)
                        // goes to (850,0) and (1100,850) goes to (0,1100), so the rotated page
                        // fills an 850x1100 portrait area.
                        v.Transform = new MatrixTransform(0, 1, -1, 0, height, 0);
                        logger.Debug(" Page-{0}: {1}x{2} Landscape (Rotated)", ++pc, width, height);
                        // Width and height are swapped to match the rotated visual.
                        printTicket.PageMediaSize = new PageMediaSize(height, width);

                    }
                    else
                    {
                        logger.Debug(" Page-{0}: {1}x{2} Portrait", ++pc, width, height);
                        printTicket.PageMediaSize = new PageMediaSize(width, height);
                    }

                    // The page becomes a child of the container so the container's transform
                    // applies to it.
                    v.Children.Add(page);

                    visualsCollator.Write(v, printTicket);


                }
            }

            // Ends the batch that CreateVisualsCollator started; until then the written pages are
            // not finished.
            visualsCollator.EndBatchWrite();

            return doc;
        }

        /// <summary>
        /// Runs for each new print job: it creates the notification and wires its Print, Discard,
        /// Download and Preview callbacks, each closing over this job.
        /// </summary>
        private void Printer_PrintJobArrived(object sender, IPrinterJob job)
        {
            PrintNotification printerNotification = CreatePrinter(job);
            printerNotification.Print += () =>
            {
                Print(printerNotification);
            };
            printerNotification.Discard += () =>
            {
                printerNotification.Dispose();
            };

            printerNotification.Download += () =>
            {
                // Queued on the window's UI thread because it shows a Windows Forms save dialog
                // and touches notification state.
                Window?.Dispatcher?.InvokeAsync(async () =>
                {
                    Forms.SaveFileDialog dlg = new Forms.SaveFileDialog();
                    dlg.Filter = "PDF File|*.pdf";

                    if (dlg.ShowDialog() == Forms.DialogResult.OK)
                    {
                        // The notification leaves the list before the download starts. It is
                        // disposed at the end whether the download worked or not. Cancelling the
                        // dialog leaves it untouched.
                        printerNotification.Dismiss();
                        try
                        {
                            // Short-circuits: a job already downloaded counts as success without
                            // calling DownloadAsync again.
                            var result = job.DownloadInvoked ||
                                await job.DownloadAsync(PrinterDocFormat.PDF);
                            if (result)
                            {
                                // The PDF path lookup gets the user's chosen file name as its
                                // target.
                                printerNotification.GetPrintFilePath(PrinterDocFormat.PDF, dlg.FileName);
                                EmitPortalPrintDownloadMetric("printDownloadSuccess:windows");
                            }
                            else
                            {
                                logger.Error("Download of printed document {0} reported failure", job.Name);
                                EmitPortalPrintDownloadMetric("printDownloadFailed:windows");
                                CreateError("Unable to download printed document", true);
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, $"Error while downloading {job.Name}");
                            EmitPortalPrintDownloadMetric("printDownloadFailed:windows");
                            CreateError("Unable to download printed document", true);
                        }
                        printerNotification.Dispose();
                    }
                });
            };

            printerNotification.Preview += () =>
            {
                Window?.Dispatcher?.InvokeAsync(async () =>
                {
                    // Preview fetches only once; a later Print or Download then finds
                    // DownloadInvoked set.
                    if (!job.DownloadInvoked)
                    {
                        // The finally clears the flag on both paths, including the early return
                        // after a failed download.
                        IsDownloadInProgress = true;
                        try
                        {
                            // Both formats are requested in one call by combining the flags.
                            await job.DownloadAsync(PrinterDocFormat.XPS | PrinterDocFormat.PDF);
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, $"Error while downloading {job.Name}");
                            CreateError("Unable to preview printed document", true);
                            return;
                        }
                        finally
                        {
                            IsDownloadInProgress = false;
                        }
                    }

                    try
                    {
                        // The preview is owned by the notification window and shares this manager
                        // as its DataContext.
                        PreviewWindow previewWindow = new PreviewWindow(printerNotification)
                        {
                            DataContext = this,
                            Owner = Window,
                        };

                        previewWindow.Show();

                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, $"Error while previewing print document {job.Name}");
                        CreateError("Unable to preview printed document", true);
                    }


                });
            };
        }

        /// <summary>
        /// Every exception is caught and logged, so a metrics failure never changes the outcome of
        /// the download that called it. Each event is flushed right away.
        /// </summary>
        private void EmitPortalPrintDownloadMetric(string metricName)
        {
            try
            {
                AppStream.Log.PortalMetricsManager metricsManager = AppStream.Log.PortalMetricsManager.Instance;
                metricsManager.AddEvent(metricName);
                metricsManager.Flush();
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Failed to emit Portal print download metric {metricName}");
            }
        }

        /// <summary>
        /// Shows the print dialog on the UI thread, fetches the job's XPS if needed, and sends it
        /// to the chosen printer.
        /// </summary>
        public void Print(PrintNotification printNotification)
        {
            logger.Info($"Printing document  " + printNotification.Job.Name);

            Window?.Dispatcher?.InvokeAsync(async () =>
            {
                PrintDialog dlg = new PrintDialog();
                // Set before the dialog opens so bindings show the busy state while it is up;
                // cancelling clears it again.
                IsPrintInProgress = true;
                // ShowDialog returns bool?, and .Value reads it directly.
                if (!dlg.ShowDialog().Value)
                {
                    IsPrintInProgress = false;
                    return;
                }
                XpsPrintable printable = null;
                try
                {
                    if (!printNotification.Job.DownloadInvoked)
                    {
                        await printNotification.Job.DownloadAsync(PrinterDocFormat.XPS);
                    }
                    var path = printNotification.GetPrintFilePath(PrinterDocFormat.XPS);
                    printable = new XpsPrintable(path);
                    SendToPrinter(dlg, printable, printNotification.Job);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"Error while printing {printNotification.Job.Name}");
                    CreateError("Unable to download printed document", true);
                }
                finally
                {
                    // The notification and the printable are released after any attempt,
                    // successful or not. A cancelled dialog returns earlier and keeps the
                    // notification.
                    printNotification.Dispose();
                    printable?.Dispose();
                    IsPrintInProgress = false;
                }
            });
        }

        /// <summary>
        /// Prints the printable's paginator on the dialog's queue, with a rotated copy when the
        /// auto-orientation setting applies. Failures become error notifications instead of
        /// exceptions, so callers only see errors raised before this call.
        /// </summary>
        private void SendToPrinter(PrintDialog dlg, XpsPrintable printable, IPrinterJob job)
        {
            // A null printable or a null paginator source ends here with an error notification.
            if (printable?.GetPaginatorSource() == null)
            {
                CreateError("Unable to print a document", true);
                return;
            }
            var paginatorSource = printable.GetPaginatorSource();

            logger.Debug("Local printer configuration: paper layout = {0}x{1} {2}, IsXpsDevice = {3}",
                dlg.PrintTicket.PageMediaSize.Width,
                dlg.PrintTicket.PageMediaSize.Height,
                dlg.PrintTicket.PageOrientation,
                dlg.PrintQueue.IsXpsDevice);

            try
            {
                // The rotated copy is only used when the configuration flag is on, the queue is
                // not an XPS device, and the source is a FixedDocumentSequence; otherwise the
                // document prints as it is.
                if (App.Configuration.EnablePrinterAutoPageOrientation && !dlg.PrintQueue.IsXpsDevice && paginatorSource is FixedDocumentSequence)
                {
                    using (MemoryStream stream = new MemoryStream())
                    using (Package package = Package.Open(stream, FileMode.Create))
                    {
                        // The time-of-day stamp makes the package URI differ between calls, which
                        // matters because PackageStore keys packages by URI.
                        var timestamp = DateTime.Now.ToString("HH-mm-ss-ffff");
                        var uri = new Uri($"memorystream://printstream-{timestamp}");
                        // Registering the in-memory package lets the XpsDocument be opened over it
                        // by this URI.
                        PackageStore.AddPackage(uri, package);
                        logger.Debug("Creating rotated XPS document {0}", uri.OriginalString);
                        FixedDocumentSequence fds = paginatorSource as FixedDocumentSequence;
                        XpsDocument doc = CreateXpsDocumentRotated(fds, package, uri.OriginalString);
                        logger.Info("Printing rotated document {0}", job.Name);
                        dlg.PrintDocument(doc.GetFixedDocumentSequence().DocumentPaginator, "DCV Printer");
                        // The package is unregistered and the document closed before the using
                        // blocks dispose the package and stream.
                        PackageStore.RemovePackage(uri);
                        doc.Close();
                    }
                }
                else
                {
                    logger.Info("Printing document {0}", job.Name);
                    dlg.PrintDocument(paginatorSource.DocumentPaginator, "DCV Printer");
                }

            }
            catch (Exception ex)
            {
                var message = string.Format("Failed to print document {0}", job.Name);
                logger.Warn(ex, message);
                CreateError(message, true);
            }
        }

        /// <summary>
        /// Flips the shared uploads flag and pushes it onto every upload notification; the two
        /// methods below do the same for downloads and prints.
        /// </summary>
        private void UploadsVisibilityTrigger()
        {
            UploadsHidden = !UploadsHidden;
            foreach (var notification in NotificationsList.Where(x => x is UploadNotification))
            {
                notification.Hide = UploadsHidden;
            }

        }
        private void DownloadsVisibilityTrigger()
        {
            DownloadsHidden = !DownloadsHidden;
            foreach (var notification in NotificationsList.Where(x => x is DownloadNotification))
            {
                notification.Hide = DownloadsHidden;
            }
        }

        private void PrintsVisibilityTrigger()
        {
            PrintsHidden = !PrintsHidden;
            foreach (var notification in NotificationsList.Where(x => x is PrintNotification))
            {
                notification.Hide = PrintsHidden;
            }
        }

        /// <summary>
        /// Asks for confirmation, then disposes every print notification; error, transfer and
        /// license notifications stay.
        /// </summary>
        private void DiscardAllTrigger()
        {
            bool? result = false;
            // Invoke is synchronous, so result is set before the check below; a closed dialog or
            // false both count as no.
            Window?.Dispatcher?.Invoke(() =>
            {
                AppStream.Components.DoubleButtonDialog dialog = new AppStream.Components.DoubleButtonDialog()
                {
                    Text = Properties.Resources.NotificationDiscradAllConfirmationText,
                    Owner = Window,
                    WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
                };
                dialog.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                result = dialog.ShowDialog();
            });
            if (result == true)
            {
                // ToList walks a fixed copy, so the loop is not reading the live collection while
                // each entry is disposed.
                foreach (PrintNotification notification in NotificationsList.OfType<PrintNotification>().ToList())
                {
                    notification.Dispose();
                }
            }
        }

        /// <summary>
        /// Shows one print dialog, starts the XPS downloads for every print notification side by
        /// side, then prints them all with the same dialog settings.
        /// </summary>
        private void PrintAllTrigger()
        {
            logger.Info("Printing all documents");
            var dlg = new PrintDialog();
            IsPrintInProgress = true;
            if (!dlg.ShowDialog().Value)
            {
                IsPrintInProgress = false;
                return;
            }
            var printNotifications = NotificationsList.OfType<PrintNotification>().ToList();

            var downloadTasks = new Dictionary<PrintNotification, Task<bool>>();
            foreach (var printNotification in printNotifications)
            {
                // Jobs already downloaded get a finished true task, so WhenAll handles every entry
                // the same way.
                downloadTasks.Add(printNotification, printNotification.Job.DownloadInvoked ? Task.FromResult(true) :
                    printNotification.Job.DownloadAsync(PrinterDocFormat.XPS));
            }
            // The continuation runs once every task has ended, faulted ones included, and the bool
            // results are not read. PrintAll only queues the printing on the dispatcher, so the
            // flag is cleared once that work is queued.
            Task.WhenAll(downloadTasks.Values).ContinueWith(a =>
            {
                PrintAll(downloadTasks, dlg);
                IsPrintInProgress = false;
            });

        }
        /// <summary>
        /// Runs on the dispatcher and tries every entry in turn. Each entry's notification and
        /// printable are disposed right after its attempt.
        /// </summary>
        private void PrintAll(Dictionary<PrintNotification, Task<bool>> downloadTasks, PrintDialog printDialog)
        {
            Window?.Dispatcher?.InvokeAsync(() =>
            {
                // Counts exceptions from resolving the path or opening the printable;
                // SendToPrinter reports its own failures separately. For example, 3 entries with 1
                // throwing give "Unable to print 1 document(s)".
                var errors = 0;
                foreach (var task in downloadTasks)

                {
                    XpsPrintable printable = null;
                    try
                    {
                        var path = task.Key.GetPrintFilePath(PrinterDocFormat.XPS);
                        printable = new XpsPrintable(path);
                        SendToPrinter(printDialog, printable, task.Key.Job);
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, $"Unable to print document {task.Key.Job.Name}");
                        ++errors;
                    }
                    finally
                    {
                        printable?.Dispose();
                        task.Key.Dispose();
                    }
                }
                if (errors > 0)
                {
                    CreateError($"Unable to print {errors} document(s)", true);
                }
            });
        }

        /// <summary>
        /// Inserts on the dispatcher and keeps errors grouped at the top.
        /// </summary>
        private void AddNotification(Notification notification)
        {
            NewNotification?.Invoke(this, new MainWindow.NewNotificationArgs());
            Window.Dispatcher.Invoke(() =>
            {
                //changing PopupVisibility so windows autoclose timer would be "restarted"

                PopupVisibility = Visibility.Hidden;

                PopupVisibility = Visibility.Visible;
                // Errors go to index 0, and other notifications go just after the last error. With
                // [E1, E2, D1], a new print notification lands at index 2, giving [E1, E2, P, D1],
                // while a new error gives [E3, E1, E2, D1].
                if (notification is ErrorNotification)
                    NotificationsList.Insert(0, notification);
                else
                    NotificationsList.Insert(ErrorsCount, notification);

                CountsChanged();
                // Dismiss is assigned here, replacing any earlier value. It removes the entry on
                // the dispatcher and then refreshes the counts.
                notification.Dismiss = () =>
                {
                    Window.Dispatcher.Invoke(() =>
                    {
                        NotificationsList.Remove(notification);
                        CountsChanged();
                    });
                };
                // This call is already on the dispatcher thread, so the nested Invoke runs at
                // once.
                Window.Dispatcher.Invoke(() =>
                {
                    Window.SelectTab(notification);
                });
            });
        }

        /// <summary>
        /// Raises change events for all six derived properties; call it after any change to the
        /// list.
        /// </summary>
        private void CountsChanged()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NotificationColor)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NotificationsCount)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DownloadsCount)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UploadsCount)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PrintsCount)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ErrorsCount)));
        }

        /// <summary>
        /// Sets the error popup style on the dispatcher and then adds the notification. The
        /// returned object can be kept and dismissed later, as the constructor does with the idle
        /// warning.
        /// </summary>
        internal ErrorNotification CreateError(string message, bool dismissable = false, string heading = "Error.")
        {
            logger.Warn($"Showing error notification: '{message}' (dismissable: {dismissable})");

            ErrorNotification error = null;
            Window.Dispatcher.Invoke(() =>
            {
                PopupBackground = (Brush)System.Windows.Application.Current.FindResource("Error");
                PopUpIcon = (DataTemplate)System.Windows.Application.Current.FindResource("photon-icon-error-notification");
                error = new ErrorNotification(message, dismissable, heading);

            });
            AddNotification(error);
            return error;
        }

        /// <summary>
        /// Only the last part of the remote path is shown, so "/home/u/report.txt" appears as
        /// "report.txt".
        /// </summary>
        internal FileTransferNotification CreateDownload(string pathOnRemote)
        {
            PopupBackground = (Brush)System.Windows.Application.Current.FindResource("Blue");
            PopUpIcon = (DataTemplate)System.Windows.Application.Current.FindResource("photon-icon-download");

            DownloadNotification notification = new DownloadNotification(Path.GetFileName(pathOnRemote));
            AddNotification(notification);

            return notification;
        }

        internal FileTransferNotification CreateUpload(string dirOnRemote, string filename)
        {
            PopupBackground = (Brush)System.Windows.Application.Current.FindResource("Blue");
            PopUpIcon = (DataTemplate)System.Windows.Application.Current.FindResource("photon-icon-upload");

            UploadNotification notification = new UploadNotification(dirOnRemote, filename);
            AddNotification(notification);

            return notification;
        }

        internal PrintNotification CreatePrinter(IPrinterJob job)
        {
            PrintNotification printNotification = null;
            Window.Dispatcher.Invoke(() =>
            {
                PopupBackground = (Brush)System.Windows.Application.Current.FindResource("Blue");
                PopUpIcon = (DataTemplate)System.Windows.Application.Current.FindResource("photon-icon-print");

                // Passes on whether the connection's printer supports multiple downloads of a job.
                printNotification = new PrintNotification(job, currentConnection.Printer.SupportsMultipleDownloads);

            });

            AddNotification(printNotification);

            return printNotification;
        }

        /// <summary>
        /// Decides whether the license status needs a notice and picks its popup style. It returns
        /// null when nothing needs to be said.
        /// </summary>
        internal LicenseStateNotification CreateLicenseNotification(LicenseStatus licenseStatus)
        {
            LicenseStatus.Product expiringProduct = null;
            bool unlicensed = false;

            // With no licensing mode or no product list, no notice is shown.
            if (licenseStatus.LicensingMode == LicensingMode.NONE || licenseStatus.Products == null)
                return null;  // No license notice is needed

            foreach (var product in licenseStatus.Products)
            {
                if (product.LicenseStatus != LicenseStatus.Product.LicenseState.LICENSED)
                    unlicensed = true;
                // Keeps the product with the fewest remaining days between 1 and 6. For products
                // with 10, 5 and 3 days left, 3 wins; 0 and 7 are never picked.
                if (product.RemainingDays > 0 && product.RemainingDays < 7 && (expiringProduct == null || product.RemainingDays < expiringProduct.RemainingDays))
                    expiringProduct = product;
            }
            // Offline mode always gets a notice, even when every product is licensed and none is
            // about to expire.
            if (!unlicensed && expiringProduct == null && licenseStatus.LicensingMode != LicensingMode.OFFLINE)
                return null;  // Nothing to warn about

            LicenseStateNotification licenseNotification = null;
            Window.Dispatcher.Invoke(() =>
            {
                licenseNotification = new LicenseStateNotification(licenseStatus, unlicensed, expiringProduct);
                // Error style wins; otherwise an offline status with nothing expiring gets the
                // info icon, and an expiring product gets the alert icon.
                if (licenseNotification.IsError)
                {
                    PopupBackground = (Brush)System.Windows.Application.Current.FindResource("Error");
                    PopUpIcon = (DataTemplate)System.Windows.Application.Current.FindResource("photon-icon-error-notification");
                }
                else if (licenseStatus.LicensingMode == LicensingMode.OFFLINE && expiringProduct == null)
                {
                    PopupBackground = (Brush)System.Windows.Application.Current.FindResource("Blue");
                    PopUpIcon = (DataTemplate)System.Windows.Application.Current.FindResource("photon-icon-info-notification");
                }
                else
                {
                    PopupBackground = (Brush)System.Windows.Application.Current.FindResource("Blue");
                    PopUpIcon = (DataTemplate)System.Windows.Application.Current.FindResource("photon-icon-alert-notification");
                }

            });

            AddNotification(licenseNotification);
            return licenseNotification;
        }
    }

}
