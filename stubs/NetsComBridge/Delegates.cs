// Stand-in for the vendor's COM bridge of the Nets Standard plug-in (035), which simulates the terminal in process:
// the bridge's events, one delegate each, with the names and signatures of the plug-in's TerminalListener handlers
// (Api_<event>). The delegate names are the stand-in's own.
namespace NetsComBridge
{
    public delegate void HashValueEventHandler(int schemeID, int saltVersion, int algorithmID, object hash);
    public delegate void ClockSyncDoneEventHandler(int success, string newDate);
    public delegate void VerifySignatureRequestEventHandler();
    public delegate void SystemOpenDoneEventHandler(int success);
    public delegate void SystemCloseDoneEventHandler(int success);
    public delegate void TransactionAmountInfoEventHandler(string transactionID, int amountType, int amount, string currency);
    public delegate void StateChangeEventHandler(string text, int errorCode);
    public delegate void ReconciliationReportDoneEventHandler(int success);
    public delegate void LocalVerificationDoneEventHandler(int errCode);
    public delegate void LocalPinDoneEventHandler(int success);
    public delegate void CheckReversalEventHandler(int amount, string currency, string cardName, string pan, int refStan, string refTransactionID);
    public delegate void CardDataEventHandler(int cardType, string option1, string option2, string option3);
    public delegate void AuthorizationDoneEventHandler(object tokenData, int tokenLength);
    public delegate void MakeChoiceEventHandler(string header, int selectType, object choices, int choiceCount);
    public delegate void PreviousTransactionStatusDoneEventHandler(int result, string psamID, int stan, int amount, string currency, string localTransactionTime);
    public delegate void ErrorOccuredEventHandler(int errorCode, string errorText);
    public delegate void ReadyForCommitEventHandler();
    public delegate void JournalDataEventHandler(string batchNumber, string reconciliationDate, int reconciliationIndicator, int amount, string currency, int cardReconciliationCounterID, string cardReconciliationCounterName, int hasFinancielImpact, int stan, string psamID, string pan, string responseCode, string transactionID, int transactionType);
    public delegate void PrintDataEventHandler(string receipt, int type, int status);
    public delegate void CheckStopListRequestEventHandler(string pan, int VoiceApprovalRequested);
    public delegate void CheckCardInsertedCorrectlyEventHandler();
    public delegate void TransactionDoneEventHandler(int result);
    public delegate void TransactionDataEventHandler(string transactionID, int stan, string securityDeviceID, string pan, string cardName, string transactionDate, string batchNumber);
    public delegate void TerminalDisplayContentEventHandler(int x, int y, string displayContent);
    public delegate void OpenTerminalDoneEventHandler(int success);
    public delegate void FlushDoneEventHandler(int success);
    public delegate void CloseTerminalDoneEventHandler(int success);
}
