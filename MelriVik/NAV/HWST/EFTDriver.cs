/*
 * Wraps a loaded payment-terminal device object and exposes its operations to hub callers, adding
 * serialization and per-connection event routing around each call. Two locking schemes sit side by
 * side. The IPay2, reader, line-item and printer calls use a session lock built on an
 * AutoResetEvent: StartSession engages it, and FinishSession, a device failure or a disconnect
 * releases it. The IPay and barcode calls instead hold the base class's DeviceLock monitor only
 * for the length of one call. The session lock records the owning connection, transaction and
 * client; later calls are checked against these, and OnDataEvent uses the connection to decide
 * where device events are pushed through SignalR. LoadDevice must succeed before any operation is
 * used, because every call casts Device to the interface it needs, and Config.DisableLock switches
 * off all of the locking except the monitor taken by the barcode calls.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using MelriVik.NAV.HWST.Hubs;
using MelriVik.NAV.Opos;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using MelriVik.NAV.Exceptions;
using MelriVik.NAV.Opos.Objects;

namespace MelriVik.NAV.HWST
{
    /// <summary>
    /// Implements IDataEvent&lt;EFTEventArgs&gt; through OnDataEvent, which RegisterEvent attaches
    /// to the event of the device's IPay view.
    /// </summary>
    public class EFTDriver : OPOSDriver, IDataEvent<EFTEventArgs>
    {
        /// <summary>
        /// Used to lock until we have a response
        /// </summary>
        private readonly AutoResetEvent _resetEvent = new AutoResetEvent(true);

        /// <summary>
        /// Connection that owns the session lock, or empty when no session is engaged. OnDataEvent
        /// routes device events to it and OnDisconnected compares it with the connection that is
        /// closing.
        /// </summary>
        private string _currentConnectionID = "";
        /// <summary>
        /// Transaction of the session owner; CheckLock compares it with incoming requests. It is
        /// null before the first session and after every DisengageLock.
        /// </summary>
        private string _transactionId;
        /// <summary>
        /// Client of the session owner. With locking enabled it is non-null whenever a session is
        /// engaged, because EngageLock stores "#noid" for an empty client. EngageLock also compares
        /// it with the incoming client so that the owner can take the lock again without waiting.
        /// </summary>
        private string _clientId;

        /// <summary>
        /// Used to determine if we finish the session automatically, or the lock 
        /// is left in a locked state till someone calls FinishSession manually 
        /// </summary>
        private bool _manualSessionControl;

        /// <summary>
        /// Locks until response from OPOS device
        /// </summary>
        private void EngageLock(bool manualSession, string transactionId, string clientId)
        {
            // The flag is stored before the DisableLock check and before waiting. It therefore
            // changes even when locking is off or when the wait below times out. OnDisconnected
            // reads it to decide whether to finish the session on the client's behalf.
            _manualSessionControl = manualSession;

            if (Config.DisableLock)
            {
                return;
            }

            Log.Instance.Debug("Engaging lock");
            // Re-entry by the owning client: signalling the event first makes the WaitOne below
            // succeed at once, so a client that starts a new session while still holding one is
            // not blocked by itself. Example: client "A" holds the lock and calls StartSession
            // again with "A"; Set signals, WaitOne consumes the signal, and ownership is rewritten
            // with A's new transaction. A session started with an empty client was stored as
            // "#noid", so an empty incoming client never matches here.
            if (!String.IsNullOrEmpty(_clientId) && _clientId == clientId)
            {
                // Release lock for same client
                Log.Instance.Debug("Lock has same client id as entering request. Lock reset");
                if (!_resetEvent.Set())
                {
                    throw new Exception("Failed to disengage lock");
                }
            }

            // The event is created signalled, so the first caller passes straight through. An
            // AutoResetEvent lets one waiter through per Set and then resets itself. Each further
            // caller therefore waits until DisengageLock or a re-entry signals it, for at most
            // DeviceLockTimeoutMs milliseconds, and then gets a LockTimeoutException carrying the
            // device type and ID.
            if (!_resetEvent.WaitOne(DeviceLockTimeoutMs))
            {
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);
            }
            // Ownership fields are written only after the wait succeeds, so a caller that times
            // out leaves the current owner's fields untouched. LastConnectionID comes from the
            // base class and names the connection that is making this request.
            _currentConnectionID = LastConnectionID;
            _transactionId = transactionId;
            // Substituting "#noid" keeps _clientId non-null, and that is one of the two fields the
            // parameterless CheckLock tests to see whether a session is engaged.
            _clientId = String.IsNullOrEmpty(clientId) ? "#noid" : clientId;

            Log.Instance.Debug("Lock engaged");
        }

        /// <summary>
        /// Releases lock
        /// </summary>
        private void DisengageLock()
        {
            if (Config.DisableLock)
            {
                return;
            }

            Log.Instance.Debug("Disengaging lock");
            // Ownership is cleared before signalling. A waiter released by Set writes its own
            // ownership right after waking, and clearing afterwards could wipe those values.
            _currentConnectionID = "";
            _transactionId = null;
            _clientId = null;

            // An AutoResetEvent has no owning thread, so a session engaged on one request thread
            // can be released from another. Set on an event that is already signalled leaves it
            // signalled without counting, so repeated releases while nobody waits do not build up
            // extra passes.
            if (!_resetEvent.Set())
            {
                throw new Exception("Failed to disengage lock");
            }
            Log.Instance.Debug("Lock disengaged");
        }

        /// <summary>
        /// Check if lock is currently engaged. Throws exception if not
        /// </summary>
        private void CheckLock()
        {
            // Passes when either owner field is set, which after EngageLock means some session
            // holds the lock; the stored IDs are not compared with anything. The reader, line-item
            // and printer calls use this overload.
            if ( Config.DisableLock || _transactionId != null || _clientId != null )
            {
                return;
            }

            Log.Instance.Error("Lock is not engaged. Unable to continue");
            throw new Exception("Lock is not engaged. Unable to continue");
        }
        
        /// <summary>
        /// Check ClientId and TransId are correct
        /// </summary>
        /// <param name="transactionId"> TransID</param>
        /// <param name="clientId">Client ID of entering client</param>
        private void CheckLock(String transactionId, String clientId)
        {
            // && binds tighter than ||, so this passes when locking is off, when both transaction
            // and client match the owner, or when the request has no client at all. Example with
            // owner ("T1","A"): a request ("T1","A") passes, ("T2","A") throws, and ("T2","")
            // passes. With no session (both fields null), a request ("T1","A") throws.
            if (Config.DisableLock || _transactionId == transactionId && _clientId == clientId || String.IsNullOrEmpty(clientId))
            {
                return;
            }

            Log.Instance.Error("Lock mismatch unable to continue");
            throw new Exception("Lock mismatch unable to continue");
        }

        /// <summary>
        /// Called with the ID of a closing connection. It acts only when that connection owns the
        /// session, so the disconnect of any other client leaves the lock alone.
        /// </summary>
        public override void OnDisconnected(string connectionID)
        {
            if (Config.DisableLock)
            {
                return;
            }

            if (connectionID == _currentConnectionID)
            {
                // For an automatic session the device session is finished for the departed client.
                // FinishSession releases the lock in its finally block even if the device call
                // fails, but its exception then propagates out of this handler. Manual sessions
                // skip this step and are only unlocked below, without the device being told to
                // finish.
                if (!_manualSessionControl)
                {
                    FinishSession(new EFTTransactionRequest());
                }

                // WaitOne(0) is a non-blocking probe. It fails when the event is unsignalled, as
                // it is when a manual session is still held by this connection, and then the lock
                // is released here.
                if (!_resetEvent.WaitOne(0))
                {
                    Log.Instance.Warn("Disconnected while lock was engaged. Releasing lock");
                    if (!_resetEvent.Set())
                    {
                        Log.Instance.Error("Failed to disengage lock");
                    }
                }
                else
                {
                    // The successful WaitOne(0) consumed the signal, so it is restored here.
                    _resetEvent.Set();
                }
            }
        }

        /// <summary>
        /// Hub clients used to send device events to the right connection
        /// </summary>
        private IHubConnectionContext<dynamic> EFTHubClients { get; }

        /// <summary>
        /// Resolves the EFTHub context once from SignalR's global connection manager. A hub context
        /// obtained this way can push to clients outside a hub invocation, which OnDataEvent relies
        /// on for device callbacks.
        /// </summary>
        public EFTDriver(string deviceID, string deviceName, bool virtualDevice, bool isMock) : base(DeviceTypes.EFT, deviceID, deviceName, virtualDevice, isMock)
        {
            EFTHubClients = GlobalHost.ConnectionManager.GetHubContext<EFTHub>().Clients;
        }

        public override bool CompareConfig(DeviceConfig config)
        {
            // Both sides are cast to EFTConfig, so a configuration of another type raises
            // InvalidCastException instead of returning false. What counts as equal is decided by
            // EFTConfig.Equals.
            return ((EFTConfig)Config).Equals((EFTConfig)config);
        }

        public override void RegisterEvent()
        {
            Log.Instance.Debug("");
            // Removing the handler before adding it keeps exactly one subscription when
            // RegisterEvent runs more than once, since removing a handler that is not subscribed
            // does nothing. The event belongs to the IPay view of Device, so Device must already
            // be assigned.
            PayLegacy.OnDataEvent -= OnDataEvent;
            PayLegacy.OnDataEvent += OnDataEvent;
        }
        public override void DeRegisterEvent()
        {
            Log.Instance.Debug("");
            // Undoes RegisterEvent; if the handler was never added, this has no effect.
            PayLegacy.OnDataEvent -= OnDataEvent;
        }

        public void OnDataEvent(object sender, EFTEventArgs eventArgs)
        {
            // With locking on and a session engaged, events go to the session owner's connection
            // rather than to whichever connection called last. Prompts from the terminal therefore
            // reach the client that started the session.
            if (!Config.DisableLock && !String.IsNullOrEmpty(_currentConnectionID))
            {
                Log.Instance.Debug(eventArgs.Message);
                // eftDataEvent is a dynamic SignalR client call whose name is resolved on the
                // client at send time. Renaming it here or on the client breaks delivery without
                // any compile error.
                EFTHubClients.Client(_currentConnectionID).eftDataEvent(sender, eventArgs);
                return;
            }

            // In every other case, including whenever DisableLock is set, the event goes to the
            // most recent connection recorded by the base class.
            if (!String.IsNullOrEmpty(LastConnectionID))
            {
                Log.Instance.Debug(eventArgs.Message);
                EFTHubClients.Client(LastConnectionID).eftDataEvent(sender, eventArgs);
                return;
            }

            // An event that arrives while no connection is known is logged and dropped.
            Log.Instance.Warn("Orphaned EFT data event, no connectionID set: " + eventArgs.Message);
        }

        public override bool LoadDevice()
        {
            try
            {
                Log.Instance.Debug("");
                // The cast assumes Config was created as an EFTConfig for this EFT device.
                EFTConfig config = (EFTConfig)Config;

                if (config.Virtual)
                {
                    Log.Instance.Error("EFT device " + config.DeviceID +
                                       " is marked as virtual in configuration. LS Hardware Station does not support a virtual EFT device");
                    return false;
                }

                // A PaymentProvider of -1 is treated as no provider: the skip is logged and the
                // method returns false without creating a device. Both outcomes are logged at Warn
                // level.
                Log.Instance.Warn(config.PaymentProvider == -1
                    ? "Loading EFT '" + config.DeviceID + "' skipped, payment provider set to 'None'"
                    : "Loading EFT '" + config.DeviceID + "'");
                if (config.PaymentProvider == -1)
                {
                    return false;
                }

                // In mock mode MockPay is used and no OPOS instance is created. Otherwise the base
                // class builds the instance for the configured provider and it is cast to IPay; if
                // that instance is null, LoadEFT returns false.
                IPay pay = IsMockDevice ?
                    new MockPay() :
                    (IPay)CreateOPOSDeviceInstance(config, config.PaymentProvider);
                return LoadEFT(config, pay);
            }
            catch (Exception ex)
            {
                // Errors are logged here and rethrown unchanged, so the caller still sees the
                // failure.
                Log.Instance.Error(ex);
                throw;
            }
        }

        public bool LoadEFT(EFTConfig config, IPay pay)
        {
            // A null device leaves Device, the event subscription and Loaded as they were.
            if (pay == null)
            {
                return false;
            }

            // Device is assigned first because RegisterEvent reaches the device's event through
            // PayLegacy, which casts Device. Loaded becomes true only after start, settings, open
            // and subscription have all returned. If any of them throws, the exception propagates
            // with Loaded unchanged, although Device has already been set.
            Device = pay;
            pay.StartService();
            pay.SetSettings(config.Settings);
            pay.OpenDevice();
            RegisterEvent();
            Loaded = true;

            return true;
        }

        #region  IPay2 Interface Implementation

        /// <summary>
        /// Each access casts Device again. An explicit cast throws InvalidCastException when the
        /// loaded device does not implement IPay2, so the calls in this region need a device that
        /// does.
        /// </summary>
        private IPay2 Pay => (IPay2) Device;

        /// <summary>
        /// Pattern shared by the session-bound calls. CheckLock confirms the caller owns the
        /// session, then the device call runs, and a success leaves the lock engaged for the next
        /// step. Any device exception releases the whole session and is rethrown, so the client has
        /// to call StartSession again. A lock mismatch throws before the try block and leaves the
        /// owner's session intact.
        /// </summary>
        public EFTTransactionResponse Purchase(EFTTransactionRequest request)
        {
            Log.Instance.Debug("");
            CheckLock(request.TransactionId, request.ClientID);
            try
            {
                return Pay.Purchase(request);
            }
            catch (Exception ex)
            {
                DisengageLock();
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Same ownership check and release-on-failure as Purchase; the request is passed to the
        /// device unchanged.
        /// </summary>
        public EFTTransactionResponse Void(EFTTransactionRequest request)
        {
            Log.Instance.Debug("");
            CheckLock(request.TransactionId, request.ClientID);
            try
            {
                return Pay.Void(request);
            }
            catch (Exception ex)
            {
                DisengageLock();
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Follows the Purchase pattern, so a device failure during a refund also ends the session.
        /// </summary>
        public EFTTransactionResponse Refund(EFTTransactionRequest request)
        {
            Log.Instance.Debug("");
            CheckLock(request.TransactionId, request.ClientID);
            try
            {
                return Pay.Refund(request);
            }
            catch (Exception ex)
            {
                DisengageLock();
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Even this read of the last transaction is restricted to the session owner and releases
        /// the session if the device throws.
        /// </summary>
        public EFTTransactionResponse GetLastTransaction(EFTTransactionRequest request)
        {
            Log.Instance.Debug("");
            CheckLock(request.TransactionId, request.ClientID);
            try
            {
                return Pay.GetLastTransaction(request);
            }
            catch (Exception ex)
            {
                DisengageLock();
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Same guard as GetLastTransaction; only the device method differs, returning raw
        /// transaction data.
        /// </summary>
        public EFTTransactionResponse GetLastRawTransactionData(EFTTransactionRequest request)
        {
            Log.Instance.Debug("");
            CheckLock(request.TransactionId, request.ClientID);
            try
            {
                return Pay.GetLastRawTransactionData(request);
            }
            catch (Exception ex)
            {
                DisengageLock();
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Entry point of a session. EngageLock waits for the lock and records this request's
        /// connection, transaction and client before the device is asked to start.
        /// </summary>
        public EFTTransactionResponse StartSession(EFTTransactionRequest request)
        {
            Log.Instance.Debug("");
            EngageLock(request.ManualSessionControl, request.TransactionId, request.ClientID);
            try
            {
                EFTTransactionResponse response = Pay.StartSession(request);

                // ACCEPTED and CANCELED release the lock at once. Any other SessionResponse keeps
                // it engaged, so this client's follow-up calls pass CheckLock against the stored
                // transaction and client.
                if (response.SessionResponse == SessionResponse.ACCEPTED ||
                    response.SessionResponse == SessionResponse.CANCELED)
                {
                    DisengageLock();
                }

                return response;
            }
            catch (Exception ex)
            {
                // A device failure releases the lock that EngageLock took. A LockTimeoutException
                // from EngageLock is thrown before this try block, when nothing has been acquired,
                // so nothing is released then.
                DisengageLock();
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// No ownership check is made, so any caller, and OnDisconnected with an empty request, can
        /// finish the session. The finally block releases the lock whether the device call succeeds
        /// or throws.
        /// </summary>
        public EFTTransactionResponse FinishSession(EFTTransactionRequest request)
        {
            Log.Instance.Debug("");
            try
            {
                return Pay.FinishSession(request);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                DisengageLock();
            }
        }

        /// <summary>
        /// Offline purchase keeps the same owner check and release-on-failure as Purchase.
        /// </summary>
        public EFTTransactionResponse PurchaseOffline(EFTTransactionRequest request)
        {
            Log.Instance.Debug("");
            CheckLock(request.TransactionId, request.ClientID);
            try
            {
                return Pay.PurchaseOffline(request);
            }
            catch (Exception ex)
            {
                DisengageLock();
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// The four pre-authorisation calls start here. All of them check session ownership and end
        /// the session if the device throws.
        /// </summary>
        public EFTTransactionResponse PreAuth(EFTTransactionRequest request)
        {
            Log.Instance.Debug("");
            CheckLock(request.TransactionId, request.ClientID);
            try
            {
                return Pay.PreAuth(request);
            }
            catch (Exception ex)
            {
                DisengageLock();
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Completes an earlier pre-authorisation under the caller's session; a device error
        /// releases that session.
        /// </summary>
        public EFTTransactionResponse FinalizePreAuth(EFTTransactionRequest request)
        {
            Log.Instance.Debug("");
            CheckLock(request.TransactionId, request.ClientID);
            try
            {
                return Pay.FinalizePreAuth(request);
            }
            catch (Exception ex)
            {
                DisengageLock();
                Log.Instance.Error(ex);
                throw;
            }
        }
        
        /// <summary>
        /// Changes an existing pre-authorisation; the guard is the same as for PreAuth.
        /// </summary>
        public EFTTransactionResponse UpdatePreAuth(EFTTransactionRequest request)
        {
            Log.Instance.Debug("");
            CheckLock(request.TransactionId, request.ClientID);
            try
            {
                return Pay.UpdatePreAuth(request);
            }
            catch (Exception ex)
            {
                DisengageLock();
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Cancels a pre-authorisation. Unlike Cancel below, it requires the caller to own the
        /// session.
        /// </summary>
        public EFTTransactionResponse CancelPreAuth(EFTTransactionRequest request)
        {
            Log.Instance.Debug("");
            CheckLock(request.TransactionId, request.ClientID);
            try
            {
                return Pay.CancelPreAuth(request);
            }
            catch (Exception ex)
            {
                DisengageLock();
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Transaction lookup is also restricted to the session owner and releases the session on
        /// failure.
        /// </summary>
        public EFTTransactionResponse GetTransaction(EFTTransactionRequest request)
        {
            Log.Instance.Debug("");
            CheckLock(request.TransactionId, request.ClientID);
            try
            {
                return Pay.GetTransaction(request);
            }
            catch (Exception ex)
            {
                DisengageLock();
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Raw form of GetTransaction with the same session guard.
        /// </summary>
        public EFTTransactionResponse GetRawTransaction(EFTTransactionRequest request)
        {
            Log.Instance.Debug("");
            CheckLock(request.TransactionId, request.ClientID);
            try
            {
                return Pay.GetRawTransaction(request);
            }
            catch (Exception ex)
            {
                DisengageLock();
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Runs without CheckLock and without any wait, so it can reach the device while another
        /// request holds the session, and it leaves the session lock as it is. Exceptions are
        /// logged and swallowed, and a response built from the request is returned in their place.
        /// </summary>
        public EFTTransactionResponse Cancel(EFTTransactionRequest request)
        {
            Log.Instance.Debug("");
            try
            {
                return Pay.Cancel(request);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
            }

            // Make sure we respond even if cancel does not work.
            return new EFTTransactionResponse(request);
        }

        /// <summary>
        /// Reads card data under the session lock; a device error ends the session.
        /// </summary>
        public EFTTransactionResponse GetCardData(EFTTransactionRequest request)
        {
            Log.Instance.Debug("");
            CheckLock(request.TransactionId, request.ClientID);
            try
            {
                return Pay.GetCardData(request);
            }
            catch (Exception ex)
            {
                DisengageLock();
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Verification step within the owner's session; same guard and failure handling as
        /// Purchase.
        /// </summary>
        public EFTTransactionResponse Verify(EFTTransactionRequest request)
        {
            Log.Instance.Debug("");
            CheckLock(request.TransactionId, request.ClientID);
            try
            {
                return Pay.Verify(request);
            }
            catch (Exception ex)
            {
                DisengageLock();
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Card-data verification with the same owner check and release on failure.
        /// </summary>
        public EFTTransactionResponse VerifyCardData(EFTTransactionRequest request)
        {
            Log.Instance.Debug("");
            CheckLock(request.TransactionId, request.ClientID);
            try
            {
                return Pay.VerifyCardData(request);
            }
            catch (Exception ex)
            {
                DisengageLock();
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Cashback confirmation is a follow-up inside the session and must come from the owning
        /// transaction and client.
        /// </summary>
        public EFTTransactionResponse ConfirmCashback(EFTTransactionRequest request)
        {
            Log.Instance.Debug("");
            CheckLock(request.TransactionId, request.ClientID);
            try
            {
                return Pay.ConfirmCashback(request);
            }
            catch (Exception ex)
            {
                DisengageLock();
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// X report under the session guard. It needs an engaged session unless the request has no
        /// client or locking is off.
        /// </summary>
        public EFTTransactionResponse XReport(EFTTransactionRequest request)
        {
            Log.Instance.Debug("");
            CheckLock(request.TransactionId, request.ClientID);
            try
            {
                return Pay.XReport(request);
            }
            catch (Exception ex)
            {
                DisengageLock();
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Z report with the same guard as XReport.
        /// </summary>
        public EFTTransactionResponse ZReport(EFTTransactionRequest request)
        {
            Log.Instance.Debug("");
            CheckLock(request.TransactionId, request.ClientID);
            try
            {
                return Pay.ZReport(request);
            }
            catch (Exception ex)
            {
                DisengageLock();
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Signature capture within the owner's session; if the device throws, the session is
        /// released.
        /// </summary>
        public EFTTransactionResponse SignatureCapture(EFTTransactionRequest request)
        {
            Log.Instance.Debug("");
            CheckLock(request.TransactionId, request.ClientID);
            try
            {
                return Pay.SignatureCapture(request);
            }
            catch (Exception ex)
            {
                DisengageLock();
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Signature verification is guarded the same way as SignatureCapture.
        /// </summary>
        public EFTTransactionResponse VerifySignature(EFTTransactionRequest request)
        {
            Log.Instance.Debug("");
            CheckLock(request.TransactionId, request.ClientID);
            try
            {
                return Pay.VerifySignature(request);
            }
            catch (Exception ex)
            {
                DisengageLock();
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Voice-authorisation confirmation must come from the session owner; a device failure ends
        /// the session.
        /// </summary>
        public EFTTransactionResponse ConfirmVoiceAuthentication(EFTTransactionRequest request)
        {
            Log.Instance.Debug("");
            CheckLock(request.TransactionId, request.ClientID);
            try
            {
                return Pay.ConfirmVoiceAuthentication(request);
            }
            catch (Exception ex)
            {
                DisengageLock();
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Sends transaction details to the device under the session guard.
        /// </summary>
        public EFTTransactionResponse SendTransactionDetails(EFTTransactionRequest request)
        {
            Log.Instance.Debug("");
            CheckLock(request.TransactionId, request.ClientID);
            try
            {
                return Pay.SendTransactionDetails(request);
            }
            catch (Exception ex)
            {
                DisengageLock();
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Sets the transaction type under the session guard; a failure here also releases the
        /// session.
        /// </summary>
        public EFTTransactionResponse SetTransactionType(EFTTransactionRequest request)
        {
            Log.Instance.Debug("");
            CheckLock(request.TransactionId, request.ClientID);
            try
            {
                return Pay.SetTransactionType(request);
            }
            catch (Exception ex)
            {
                DisengageLock();
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Checks ownership like the calls above, but a device exception is only logged and
        /// rethrown. The session stays engaged, so the caller can carry on or call FinishSession.
        /// </summary>
        public EFTTransactionResponse GetCardDetails(EFTTransactionRequest request)
        {
            Log.Instance.Debug("");
            CheckLock(request.TransactionId, request.ClientID);
            try
            {
                return Pay.GetCardDetails(request);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
        }

        #endregion

        #region IPayReader Interface Implementation

        /// <summary>
        /// Casts Device to IPayReader on each use. Of the calls in this region only Read goes
        /// through it; the other three go through the IPay2 view.
        /// </summary>
        private IPayReader PayReader => (IPayReader)Device;

        /// <summary>
        /// Uses the parameterless CheckLock, so any engaged session lets the call through whoever
        /// owns it, and a device failure releases that session.
        /// </summary>
        public EFTTransactionResponse GetPluginFeatures(BaseRequest request)
        {
            Log.Instance.Debug("");
            CheckLock();
            try
            {
                return Pay.GetPluginFeatures(request);
            }
            catch (Exception ex)
            {
                DisengageLock();
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Same guard as GetPluginFeatures: an engaged session is required, and a failure releases
        /// it.
        /// </summary>
        public EFTTransactionResponse GetProperties(BaseRequest request)
        {
            Log.Instance.Debug("");
            CheckLock();
            try
            {
                return Pay.GetProperties(request);
            }
            catch (Exception ex)
            {
                DisengageLock();
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Writes properties through the IPay2 view, under the same session guard.
        /// </summary>
        public EFTTransactionResponse SetProperties(EAMRequest request)
        {
            Log.Instance.Debug("");
            CheckLock();
            try
            {
                return Pay.SetProperties(request);
            }
            catch (Exception ex)
            {
                DisengageLock();
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Reader access through IPayReader; it needs an engaged session and releases it if the
        /// device throws.
        /// </summary>
        public EFTReaderResponse Read(EFTReaderRequest request)
        {
            Log.Instance.Debug("");
            CheckLock();
            try
            {
                return PayReader.Read(request);
            }
            catch (Exception ex)
            {
                DisengageLock();
                Log.Instance.Error(ex);
                throw;
            }
        }
        #endregion

        #region  IPay Interface Implementation

        /// <summary>
        /// IPay view of Device, used by the call-scoped methods below and by
        /// RegisterEvent/DeRegisterEvent.
        /// </summary>
        private IPay PayLegacy => (IPay) Device;

        /// <summary>
        /// Call-scoped pattern for the IPay methods. Monitor.TryEnter on the base class's
        /// DeviceLock waits up to DeviceLockTimeoutMs and throws LockTimeoutException if the lock
        /// is not acquired. This monitor is separate from the session event, so these calls neither
        /// wait for nor check a session.
        /// </summary>
        public EFTResponse Request(GenericEFTRequest request, String transactionId)
        {
            Log.Instance.Debug("");
            if (!Config.DisableLock && !Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
            {
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);
            }

            try
            {
                return PayLegacy.Request(request, transactionId);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                // Exit mirrors the entry condition because Monitor.Exit on an object the thread
                // does not hold throws SynchronizationLockException. The monitor is released here
                // after both success and failure.
                if (!Config.DisableLock)
                {
                    Monitor.Exit(DeviceLock);
                }
            }
        }

        /// <summary>
        /// Legacy purchase; holds DeviceLock only while the device call runs.
        /// </summary>
        public EFTResponse Purchase(AmountBreakdown amountBreakdown, String transactionId)
        {
            Log.Instance.Debug("");
            if (!Config.DisableLock && !Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
            {
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);
            }

            try
            {
                return PayLegacy.Purchase(amountBreakdown, transactionId);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                if (!Config.DisableLock)
                {
                    Monitor.Exit(DeviceLock);
                }
            }
        }

        /// <summary>
        /// Legacy void; both transaction identifiers are passed through unchanged under the
        /// monitor.
        /// </summary>
        public EFTResponse Void(AmountBreakdown amountBreakdown, TenderType tenderType, String transactionId,
            String eftTransactionId)
        {
            Log.Instance.Debug("");
            if (!Config.DisableLock && !Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
            {
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);
            }

            try
            {
                return PayLegacy.Void(amountBreakdown, tenderType, transactionId, eftTransactionId);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                if (!Config.DisableLock)
                {
                    Monitor.Exit(DeviceLock);
                }
            }
        }

        /// <summary>
        /// Legacy refund with the same monitor handling as Void.
        /// </summary>
        public EFTResponse Refund(AmountBreakdown amountBreakdown, TenderType tenderType, String transactionId,
            String eftTransactionId)
        {
            Log.Instance.Debug("");
            if (!Config.DisableLock && !Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
            {
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);
            }

            try
            {
                return PayLegacy.Refund(amountBreakdown, tenderType, transactionId, eftTransactionId);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                if (!Config.DisableLock)
                {
                    Monitor.Exit(DeviceLock);
                }
            }
        }

        /// <summary>
        /// Takes no monitor, so it can be issued while another IPay call holds DeviceLock on a
        /// different thread. Exceptions are logged and not rethrown, so the caller never sees a
        /// failure.
        /// </summary>
        public void Cancel()
        {
            Log.Instance.Debug("");
            try
            {
                PayLegacy.Cancel();
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Returns the device's card data dictionary as produced, holding the monitor for the call.
        /// </summary>
        public Dictionary<String, String> GetCardData()
        {
            Log.Instance.Debug("");
            if (!Config.DisableLock && !Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
            {
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);
            }

            try
            {
                return PayLegacy.GetCardData();
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                if (!Config.DisableLock)
                {
                    Monitor.Exit(DeviceLock);
                }
            }
        }

        /// <summary>
        /// Offline purchase through the IPay view under DeviceLock.
        /// </summary>
        public EFTResponse OfflinePurchase(AmountBreakdown amountBreakDown, String transactionId)
        {
            Log.Instance.Debug("");
            if (!Config.DisableLock && !Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
            {
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);
            }

            try
            {
                return PayLegacy.OfflinePurchase(amountBreakDown, transactionId);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                if (!Config.DisableLock)
                {
                    Monitor.Exit(DeviceLock);
                }
            }
        }

        /// <summary>
        /// Passes the caller's confirm flag to the device under the monitor.
        /// </summary>
        public EFTResponse VerifySignature(Boolean confirm)
        {
            Log.Instance.Debug("");
            if (!Config.DisableLock && !Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
            {
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);
            }

            try
            {
                return PayLegacy.VerifySignature(confirm);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                if (!Config.DisableLock)
                {
                    Monitor.Exit(DeviceLock);
                }
            }
        }

        /// <summary>
        /// Passes the authorisation code to the device unchanged, holding DeviceLock.
        /// </summary>
        public EFTResponse ConfirmVoiceAuthentication(String authorizationCode)
        {
            Log.Instance.Debug("");
            if (!Config.DisableLock && !Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
            {
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);
            }

            try
            {
                return PayLegacy.ConfirmVoiceAuthentication(authorizationCode);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                if (!Config.DisableLock)
                {
                    Monitor.Exit(DeviceLock);
                }
            }
        }

        /// <summary>
        /// Legacy pre-authorisation, serialized on DeviceLock.
        /// </summary>
        public EFTResponse PreAuth(AmountBreakdown amountBreakdown, String transactionId)
        {
            Log.Instance.Debug("");
            if (!Config.DisableLock && !Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
            {
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);
            }

            try
            {
                return PayLegacy.PreAuth(amountBreakdown, transactionId);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                if (!Config.DisableLock)
                {
                    Monitor.Exit(DeviceLock);
                }
            }
        }

        /// <summary>
        /// Token and original identifiers are passed through unchanged; the monitor is held for the
        /// call.
        /// </summary>
        public EFTResponse FinalizePreAuth(AmountBreakdown amountBreakdown, String token,
            String originalTransactionId, String originalEFTTransactionId)
        {
            Log.Instance.Debug("");
            if (!Config.DisableLock && !Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
            {
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);
            }

            try
            {
                return PayLegacy.FinalizePreAuth(amountBreakdown, token, originalTransactionId,
                    originalEFTTransactionId);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                if (!Config.DisableLock)
                {
                    Monitor.Exit(DeviceLock);
                }
            }
        }

        /// <summary>
        /// Legacy pre-authorisation update, same monitor pattern.
        /// </summary>
        public EFTResponse UpdatePreAuth(AmountBreakdown amountBreakdown, String transactionId)
        {
            Log.Instance.Debug("");
            if (!Config.DisableLock && !Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
            {
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);
            }

            try
            {
                return PayLegacy.UpdatePreAuth(amountBreakdown, transactionId);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                if (!Config.DisableLock)
                {
                    Monitor.Exit(DeviceLock);
                }
            }
        }

        /// <summary>
        /// X report through the IPay view; returns a ReportResponse rather than a transaction
        /// response.
        /// </summary>
        public ReportResponse GetXReport()
        {
            Log.Instance.Debug("");
            if (!Config.DisableLock && !Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
            {
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);
            }

            try
            {
                return PayLegacy.GetXReport();
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                if (!Config.DisableLock)
                {
                    Monitor.Exit(DeviceLock);
                }
            }
        }

        /// <summary>
        /// Z report counterpart of GetXReport with the same locking.
        /// </summary>
        public ReportResponse GetZReport()
        {
            Log.Instance.Debug("");
            if (!Config.DisableLock && !Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
            {
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);
            }

            try
            {
                return PayLegacy.GetZReport();
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                if (!Config.DisableLock)
                {
                    Monitor.Exit(DeviceLock);
                }
            }
        }

        /// <summary>
        /// Returns the device's pairing code while holding DeviceLock.
        /// </summary>
        public String GetPairingCode()
        {
            Log.Instance.Debug("");
            if (!Config.DisableLock && !Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
            {
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);
            }

            try
            {
                return PayLegacy.GetPairingCode();
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                if (!Config.DisableLock)
                {
                    Monitor.Exit(DeviceLock);
                }
            }
        }

        /// <summary>
        /// Despite its name this returns the device's current settings list from GetSettings, under
        /// the monitor.
        /// </summary>
        public List<Setting> GetConfig()
        {
            Log.Instance.Debug("");
            if (!Config.DisableLock && !Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
            {
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);
            }

            try
            {
                return PayLegacy.GetSettings();
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                if (!Config.DisableLock)
                {
                    Monitor.Exit(DeviceLock);
                }
            }
        }

        /// <summary>
        /// The optional pin defaults to null and is passed to the device as given.
        /// </summary>
        public Boolean PairDevice(String pin = null)
        {
            Log.Instance.Debug("");
            if (!Config.DisableLock && !Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
            {
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);
            }

            try
            {
                return PayLegacy.PairDevice(pin);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                if (!Config.DisableLock)
                {
                    Monitor.Exit(DeviceLock);
                }
            }
        }

        /// <summary>
        /// Unpairing is serialized on DeviceLock like pairing.
        /// </summary>
        public Boolean UnpairDevice()
        {
            Log.Instance.Debug("");
            if (!Config.DisableLock && !Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
            {
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);
            }
            try
            {
                return PayLegacy.UnpairDevice();
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                if (!Config.DisableLock)
                {
                    Monitor.Exit(DeviceLock);
                }
            }
        }

        /// <summary>
        /// Pairing status query; even this read waits for DeviceLock and can time out.
        /// </summary>
        public Boolean IsPaired()
        {
            Log.Instance.Debug("");
            if (!Config.DisableLock && !Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
            {
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);
            }
            try
            {
                return PayLegacy.IsPaired();
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                if (!Config.DisableLock)
                {
                    Monitor.Exit(DeviceLock);
                }
            }
        }

        /// <summary>
        /// Parameterless legacy reprint. It is serialized on DeviceLock and is distinct from the
        /// IPayPrinter Reprint overload further down.
        /// </summary>
        public void Reprint()
        {
            Log.Instance.Debug("");
            if (!Config.DisableLock && !Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
            {
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);
            }

            try
            {
                PayLegacy.Reprint();
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                if (!Config.DisableLock)
                {
                    Monitor.Exit(DeviceLock);
                }
            }
        }

        /// <summary>
        /// Looks up a transaction by ID through the IPay view under the monitor.
        /// </summary>
        public EFTResponse GetTransaction(String transactionID)
        {
            Log.Instance.Debug("");
            if (!Config.DisableLock && !Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
            {
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);
            }

            try
            {
                return PayLegacy.GetTransaction(transactionID);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                if (!Config.DisableLock)
                {
                    Monitor.Exit(DeviceLock);
                }
            }
        }

        /// <summary>
        /// Returns the last raw transaction as a string, holding DeviceLock.
        /// </summary>
        public String GetLastRawTransaction()
        {
            Log.Instance.Debug("");
            if (!Config.DisableLock && !Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
            {
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);
            }

            try
            {
                return PayLegacy.GetLastRawTransaction();
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                if (!Config.DisableLock)
                {
                    Monitor.Exit(DeviceLock);
                }
            }
        }

        /// <summary>
        /// Legacy last-transaction query with the same monitor pattern.
        /// </summary>
        public EFTResponse GetLastTransaction()
        {
            Log.Instance.Debug("");
            if (!Config.DisableLock && !Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
            {
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);
            }

            try
            {
                return PayLegacy.GetLastTransaction();
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                if (!Config.DisableLock)
                {
                    Monitor.Exit(DeviceLock);
                }
            }
        }
        #endregion

        #region IPayLineItems Interface Implementation
        /// <summary>
        /// Casts Device to IPayLineItems on each use; a device without that interface throws
        /// InvalidCastException.
        /// </summary>
        private IPayLineItems PayLineItems => (IPayLineItems) Device;

        /// <summary>
        /// Needs any engaged session (parameterless CheckLock), and a device failure releases that
        /// session.
        /// </summary>
        public EFTTransactionResponse AddLineItems(LineItemRequest request)
        {
            Log.Instance.Debug("");
            CheckLock();
            try
            {
                return PayLineItems.AddLineItems(request);
            }
            catch (Exception ex)
            {
                DisengageLock();
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Same guard as AddLineItems.
        /// </summary>
        public EFTTransactionResponse RemoveAllLineItems(LineItemRequest request)
        {
            Log.Instance.Debug("");
            CheckLock();
            try
            {
                return PayLineItems.RemoveAllLineItems(request);
            }
            catch (Exception ex)
            {
                DisengageLock();
                Log.Instance.Error(ex);
                throw;
            }
        }

        #endregion
        #region IPayPrinter Interface Implementation

        /// <summary>
        /// Casts Device to IPayPrinter on each use.
        /// </summary>
        private IPayPrinter PayPrinter => (IPayPrinter) Device;

        /// <summary>
        /// Printer call that requires an engaged session and releases it if the device throws.
        /// </summary>
        public EFTTransactionResponse LineFeed(BaseRequest request)
        {
            Log.Instance.Debug("");
            CheckLock();
            try
            {
                return PayPrinter.LineFeed(request);
            }
            catch (Exception ex)
            {
                DisengageLock();
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Same session guard as LineFeed.
        /// </summary>
        public EFTTransactionResponse FinishOnLineFeed(BaseRequest request)
        {
            Log.Instance.Debug("");
            CheckLock();
            try
            {
                return PayPrinter.FinishOnLineFeed(request);
            }
            catch (Exception ex)
            {
                DisengageLock();
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Not tied to a session: there is no lock check and no release on failure, so it works
        /// while no session is engaged.
        /// </summary>
        public EFTTransactionResponse GetFontFamily(BaseRequest request)
        {
            Log.Instance.Debug("");
            try
            {
                return PayPrinter.GetFontFamily(request);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Like GetFontFamily, this runs without any session check.
        /// </summary>
        public EFTTransactionResponse SetAbsolutePath(BaseRequest request)
        {
            Log.Instance.Debug("");
            try
            {
                return PayPrinter.SetAbsolutePath(request);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Text printing requires an engaged session and ends it if the device throws.
        /// </summary>
        public EFTTransactionResponse PrintText(BaseRequest request)
        {
            Log.Instance.Debug("");
            CheckLock();
            try
            {
                return PayPrinter.PrintText(request);
            }
            catch (Exception ex)
            {
                DisengageLock();
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Receipt printing uses the same session guard as PrintText.
        /// </summary>
        public EFTTransactionResponse PrintReceipt(EFTPrintingRequest request)
        {
            Log.Instance.Debug("");
            CheckLock();
            try
            {
                return PayPrinter.PrintReceipt(request);
            }
            catch (Exception ex)
            {
                DisengageLock();
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Bitmap printing uses the same session guard as PrintText.
        /// </summary>
        public EFTTransactionResponse PrintBitmap(EFTPrintingRequest request)
        {
            Log.Instance.Debug("");
            CheckLock();
            try
            {
                return PayPrinter.PrintBitmap(request);
            }
            catch (Exception ex)
            {
                DisengageLock();
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// This overload goes through IPayPrinter and requires an engaged session, unlike the
        /// parameterless legacy Reprint.
        /// </summary>
        public EFTTransactionResponse Reprint(EFTTransactionRequest request)
        {
            Log.Instance.Debug("");
            CheckLock();
            try
            {
                return PayPrinter.Reprint(request);
            }
            catch (Exception ex)
            {
                DisengageLock();
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Reprints the last receipt under the session guard.
        /// </summary>
        public EFTTransactionResponse ReprintLast(BaseRequest request)
        {
            Log.Instance.Debug("");
            CheckLock();
            try
            {
                return PayPrinter.ReprintLast(request);
            }
            catch (Exception ex)
            {
                DisengageLock();
                Log.Instance.Error(ex);
                throw;
            }
        }

        #endregion
        #region IPayBarcodeReader Interface Implementation

        /// <summary>
        /// Casts Device to IPayBarcodeReader on each use.
        /// </summary>
        private IPayBarcodeReader PayBarcodeReader => (IPayBarcodeReader)Device;

        /// <summary>
        /// The barcode calls take DeviceLock without checking Config.DisableLock, unlike the IPay
        /// methods. They still serialize, and can time out with LockTimeoutException, when locking
        /// is disabled.
        /// </summary>
        public EFTTransactionResponse BarcodeSetMode(BaseRequest request)
        {
            Log.Instance.Debug("");
            if (!Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
            {
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);
            }

            try
            {
                return PayBarcodeReader.BarcodeSetMode(request);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                // Exit is unconditional to match the unconditional TryEnter above.
                Monitor.Exit(DeviceLock);
            }
        }

        /// <summary>
        /// Power-on follows the BarcodeSetMode locking pattern.
        /// </summary>
        public EFTTransactionResponse BarcodePowerOn(BaseRequest request)
        {
            Log.Instance.Debug("");
            if (!Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
            {
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);
            }

            try
            {
                return PayBarcodeReader.BarcodePowerOn(request);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                Monitor.Exit(DeviceLock);
            }
        }

        /// <summary>
        /// Power-off follows the same pattern, holding DeviceLock for the call.
        /// </summary>
        public EFTTransactionResponse BarcodePowerOff(BaseRequest request)
        {
            Log.Instance.Debug("");
            if (!Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
            {
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);
            }

            try
            {
                return PayBarcodeReader.BarcodePowerOff(request);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                Monitor.Exit(DeviceLock);
            }
        }

        /// <summary>
        /// Scan-event override, serialized on DeviceLock regardless of configuration.
        /// </summary>
        public EFTTransactionResponse BarcodeOverrideScanEvent(BaseRequest request)
        {
            Log.Instance.Debug("");
            if (!Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
            {
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);
            }

            try
            {
                return PayBarcodeReader.BarcodeOverrideScanEvent(request);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                Monitor.Exit(DeviceLock);
            }
        }

        #endregion
    }
}
