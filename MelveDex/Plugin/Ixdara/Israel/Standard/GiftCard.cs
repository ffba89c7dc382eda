/*
 * Answers gift card balance inquiries by wrapping a balance-check discovery in a terminal
 * transaction and turning the returned key/value data into a GiftCardResponse through
 * ResponseHandler. Every other gift card operation is refused with EFTException
 * CommandNotSupported. The class holds only the EAManagement passed to it, which the EFT class
 * supplies from its own instance.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using static MelveDex.Domain.EngineException;
using static MelveDex.Domain.EFT.Device;

namespace MelveDex.Plugin.Ixdara.Israel.Standard
{
    public class GiftCard : IGiftCardService
    {
        private EAManagement eam;

        public GiftCard(EAManagement eam)
        {
            this.eam = eam;
        }

        /// <summary>
        /// Starts its own terminal transaction rather than relying on an open session, and runs no
        /// Ping or lane check first. The balance comes from the terminal's balance-check read.
        /// </summary>
        public async Task<GiftCardResponse> BalanceInquiryAsync(GiftCardRequest giftCardRequest)
        {
            try
            {
                await eam.dal.StartTransaction(); 
                Dictionary<string, string> cardData = await eam.dal.DiscoverBalanceCheck();
                return ResponseHandler.ProcessGiftCardResponse(cardData);

            }
            catch (EngineException)
            {
                // EngineException passes through unchanged; other failures are logged and wrapped
                // as EFTException UnknownError with the cause attached.
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in BalanceInquiryAsync: " + ex);
                throw new EFTException(EFTException.EFTErrorCode.UnknownError, "Could not get gift card response", ex);
            }
            finally
            {
                // FinishTransaction runs after success and after either exception path, so the
                // terminal transaction is closed even when discovery fails. If FinishTransaction
                // throws here, that exception replaces the one already in flight.
                await eam.dal.FinishTransaction();
            }
        }

        /// <summary>
        /// Takes the same steps as the overload above, for callers that pass no request.
        /// </summary>
        public async Task<GiftCardResponse> BalanceInquiryAsync()
        {
            try
            {
                await eam.dal.StartTransaction();
   
                Dictionary<string, string> cardData = await eam.dal.DiscoverBalanceCheck();
                return ResponseHandler.ProcessGiftCardResponse(cardData);

            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in BalanceInquiryAsync: " + ex);
                throw new EFTException(EFTException.EFTErrorCode.UnknownError, "Could not get gift card response", ex);
            }
            finally
            {
                await eam.dal.FinishTransaction();

            }
        }

        /// <summary>
        /// These methods are not async, so each exception is thrown at the call itself rather than
        /// through a returned task. The overloads taking a request behave the same as those taking
        /// an amount or nothing.
        /// </summary>
        public Task<GiftCardResponse> ActivateAsync(GiftCardRequest giftCardRequest)
        {
            PluginLogger.Log(LoggingLevel.Info, "ActivateAsync is not supported in Ixdara Israel");
            throw new EFTException(EFTException.EFTErrorCode.CommandNotSupported, "ActivateAsync is not supported in Ixdara Israel");
        }

        public Task<GiftCardResponse> ActivateAsync(decimal Amount)
        {
            PluginLogger.Log(LoggingLevel.Info, "ActivateAsync is not supported in Ixdara Israel");
            throw new EFTException(EFTException.EFTErrorCode.CommandNotSupported, "ActivateAsync is not supported in Ixdara Israel");
        }

        public Task<GiftCardResponse> AddValueAsync(GiftCardRequest giftCardRequest)
        {
            PluginLogger.Log(LoggingLevel.Info, "AddValueAsync is not supported in Ixdara Israel");
            throw new EFTException(EFTException.EFTErrorCode.CommandNotSupported, "AddValueAsync is not supported in Ixdara Israel");
        }

        public Task<GiftCardResponse> AddValueAsync(decimal Amount)
        {
            PluginLogger.Log(LoggingLevel.Info, "AddValueAsync is not supported in Ixdara Israel");
            throw new EFTException(EFTException.EFTErrorCode.CommandNotSupported, "AddValueAsync is not supported in Ixdara Israel");
        }

        public Task<GiftCardResponse> CloseCardAsync(GiftCardRequest giftCardRequest)
        {
            PluginLogger.Log(LoggingLevel.Info, "CloseCardAsync is not supported in Ixdara Israel");
            throw new EFTException(EFTException.EFTErrorCode.CommandNotSupported, "CloseCardAsync is not supported in Ixdara Israel");
        }

        public Task<GiftCardResponse> CloseCardAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, "CloseCardAsync is not supported in Ixdara Israel");
            throw new EFTException(EFTException.EFTErrorCode.CommandNotSupported, "CloseCardAsync is not supported in Ixdara Israel");
        }

        public Task<GiftCardResponse> DeactivateAsync(GiftCardRequest giftCardRequest)
        {
            PluginLogger.Log(LoggingLevel.Info, "DeactivateAsync is not supported in Ixdara Israel");
            throw new EFTException(EFTException.EFTErrorCode.CommandNotSupported, "DeactivateAsync is not supported in Ixdara Israel");
        }

        public Task<GiftCardResponse> DeactivateAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, "DeactivateAsync is not supported in Ixdara Israel");
            throw new EFTException(EFTException.EFTErrorCode.CommandNotSupported, "DeactivateAsync is not supported in Ixdara Israel");
        }
    }
}
