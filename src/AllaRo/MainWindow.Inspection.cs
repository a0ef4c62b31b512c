/*
 * Polls a module scanner every 100 ms until it reports a complete inspection, giving up after 15
 * seconds, when the window is closing, or when the launcher lifetime is cancelled. On timeout the
 * last status is logged and attached as a report note. An error dialog is shown only if no
 * shutdown is under way.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.ConstrainedExecution;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GarleRen.Coordinator.Protocol;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using Timer = System.Timers.Timer;

namespace AllaRo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private async Task<bool> WaitForInspectionAsync()
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            string status = global::App.Strings.StringTable.InspectionPendingText();
            while( !isClosing && !this.launcherLifetime.IsCancellationRequested && stopwatch.ElapsedMilliseconds < 15000 )
            {
                // A false result still overwrites status, so the timeout texts carry the latest
                // poll rather than the pending text.
                if( global::Integrity.ModuleScanner.TryGetCompleteInspectionStatus( out status ) )
                {
                    return true;
                }
                // Cancelling the lifetime token makes this delay throw OperationCanceledException
                // instead of ending the loop and returning false.
                await Task.Delay( 100, cancellationToken: this.launcherLifetime.Token );
            }
            this.AppendLauncherLog( global::App.Strings.StringTable.InspectionTimeoutLogText() + status ) ;
            global::Integrity.ReportClient.SetNote( global::App.Strings.StringTable.InspectionTimeoutNoteText() + status ) ;
            if( !isClosing && !this.launcherLifetime.IsCancellationRequested )
            {
                this.ShowErrorMessage( global::App.Strings.StringTable.InspectionTimeoutMessageText() ) ;
            }
            return false;
        }
    }
}
