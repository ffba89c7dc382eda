/*
 * Tracks pending terminal operations with one TaskCompletionSource each, for transaction, raw
 * transaction, report, reconnect and terminal-ready waits. A Start method creates a fresh source,
 * plus an empty response object for transactions and reports, and other code completes that source
 * through the public fields. The matching Get method waits for the result, then clears the field,
 * so each Start pairs with one Get. HandleError completes the transaction, raw and report waits
 * with null, while TerminateAllTasks cancels every wait and clears all five sources.
 */
using System;
using System.Threading.Tasks;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;

namespace MelveDex.Plugin.Nets.Baxi
{
    class TaskHandler
    {
        public void StartTransactionTask()
        {
            PluginLogger.Log(LoggingLevel.Debug, "StartTransactionTask()");
            // A new response and source replace any left from an earlier transaction.
            transactionResponse = new TransactionResponse();
            transactionTask = new TaskCompletionSource<TransactionResponse>();
        }

        public void StartRawTransactionTask()
        {
            PluginLogger.Log(LoggingLevel.Debug, "StartRawTransactionTask()");
            rawTransactionTask = new TaskCompletionSource<string>();
        }

        public void StartReportTask()
        {
            PluginLogger.Log(LoggingLevel.Debug, "StartReportTask()");
            reportResponse = new ReportResponse();
            reportTask = new TaskCompletionSource<ReportResponse>();
        }

        public void StartReconnectTask()
        {
            PluginLogger.Log(LoggingLevel.Debug, "StartReconnectTask()");
            reconnectTask = new TaskCompletionSource<ConnectionStatus>();
        }

        public void StartTerminalReadyEventTask()
        {
            PluginLogger.Log(LoggingLevel.Debug, "StartTerminalReadyEventTask()");
            terminalReadyEventTask = new TaskCompletionSource<bool>();
        }

        public TransactionResponse GetTransactionResult()
        {
            PluginLogger.Log(LoggingLevel.Debug, "GetTransactionResult()");
            // Result blocks the calling thread until the source completes; the field is null
            // unless StartTransactionTask ran first, and a cancelled source makes Result throw an
            // AggregateException.
            TransactionResponse result = transactionTask.Task.Result;
            // Clearing the field keeps a later HandleError or TerminateAllTasks from touching this
            // finished source.
            transactionTask = null;
            transactionResponse = null;
            return result;
        }

        public String GetRawTransactionResult()
        {
            PluginLogger.Log(LoggingLevel.Debug, "GetRawTransactionResult()");
            String result = rawTransactionTask.Task.Result;
            rawTransactionTask = null;
            return result;
        }

        public ReportResponse GetReportResult()
        {
            PluginLogger.Log(LoggingLevel.Debug, "GetReportResult()");
            ReportResponse result = reportTask.Task.Result;
            reportTask = null;
            reportResponse = null;
            return result;
        }
        /// <summary>
        /// The timeout is in milliseconds: with 5000 and no reconnect result within five seconds,
        /// the source is forced to Terminated and that is returned.
        /// </summary>
        public async Task<ConnectionStatus> GetReconnectResult(int timeout)
        {
            PluginLogger.Log(LoggingLevel.Debug, "GetReconnectResult()");
            return await Task.Run(async () =>
            {
                Task timeoutTask = Task.Delay(timeout);
                if (await Task.WhenAny(reconnectTask.Task, timeoutTask) == timeoutTask)
                {
                    PluginLogger.Log(LoggingLevel.Warning, "Reconnecting timed out");
                    // If a real result arrived at the same moment, TrySetResult does nothing and
                    // that result is kept.
                    reconnectTask.TrySetResult(ConnectionStatus.Terminated);
                }
                // The source is complete here, so Result does not block, though it throws if the
                // source was cancelled.
                ConnectionStatus result = reconnectTask.Task.Result;
                reconnectTask = null;
                return result;
            });
        }

        public bool GetTerminalReadyEvent()
        {
            PluginLogger.Log(LoggingLevel.Debug, "GetTerminalReadyEvent()");
            // HandleError does not complete this source, so only a result or TerminateAllTasks
            // ends the wait.
            bool result = terminalReadyEventTask.Task.Result;
            terminalReadyEventTask = null;
            return result;
        }

        public void HandleError(Exception e)
        {
            // The exception is stored before the sources complete, so a Get that returns null can
            // already find it in this field.
            error = e;
            transactionTask?.TrySetResult(null);
            rawTransactionTask?.TrySetResult(null);
            reportTask?.TrySetResult(null);
        }

        public void TerminateAllTasks()
        {
            // Cancelling makes any Get blocked on Result throw instead of waiting forever.
            transactionTask?.TrySetCanceled();
            rawTransactionTask?.TrySetCanceled();
            reportTask?.TrySetCanceled();
            reconnectTask?.TrySetCanceled();
            terminalReadyEventTask?.TrySetCanceled();
            transactionTask = null;
            rawTransactionTask = null;
            reportTask = null;
            reconnectTask = null;
            terminalReadyEventTask = null;
        }

        public Exception error;
        public TransactionResponse transactionResponse;
        public TaskCompletionSource<TransactionResponse> transactionTask;
        public TaskCompletionSource<String> rawTransactionTask;
        public ReportResponse reportResponse;
        public TaskCompletionSource<ReportResponse> reportTask;
        public TaskCompletionSource<ConnectionStatus> reconnectTask;
        public TaskCompletionSource<bool> terminalReadyEventTask;
    }
}
