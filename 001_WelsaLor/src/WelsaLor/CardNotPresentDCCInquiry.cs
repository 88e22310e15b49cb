/*
 * Runs a DCC offer for a card-not-present sale. It asks the processor for DCC figures, shows them
 * on the device UI through the agent's dispatcher, blocks until the customer presses a button, and
 * returns a TransactionResponse that records the choice. Static fields hold the dispatcher,
 * foreign amount, response and logger. CNPresentDCCInquiry stores the dispatcher and logger first,
 * and the two private UI helpers then read them. DccElected starts false, Decision is set on each
 * exit path, and the DCC figures are copied into the response only when the reply carries them.
 */
using System;
using System.Threading;

using MsrLib.Logging;
using Freeway.Clients.SoapWebReference;
using System;

namespace WelsaLor
{
    class CardNotPresentDCCInquiry
    {
        /// <summary>
        /// Fetched from SynolixAgent on each inquiry that gets past the IgnoreDCC check.
        /// UpdateUIDeviceState and UpdateUIDCC replace it when a call finds it disposed.
        /// </summary>
        private static ISynolixCallBacks dispatcher = null;
        private static string foreignAmt = null;
        private static TransactionResponse res;
        private static bool useraccepted = false;
        private static IMsrLogger _logger;

        /// <summary>
        /// Every path returns res with a Decision. It is "A" when DCC is ignored or the customer
        /// chose either currency. It is "F" when the reply is incomplete or any exception is
        /// thrown, including the cancellation from the button wait.
        /// </summary>
        public static TransactionResponse CNPresentDCCInquiry(TransactionRequest req, IAuthorizeProcessor processor, IMsrLogger logger)
        {
            try
            {
                _logger = logger;

                logger.LogMessage(MsrLogLevel.Trace, "Starting a Card Not Present DCC inquiry");

                res = new TransactionResponse();

                res.DccElected = false;
                
                // With IgnoreDCC set, the method returns at once with Decision "A" and DccElected
                // false; the processor is never asked and no UI update is sent.
                if (SynolixAgent.IgnoreDCC == true)
                {
                    res.Decision = "A";
                    logger.LogMessage(MsrLogLevel.Trace, "Ignore DCC is set in the UI - Not performming a DCC lookup!");
                    return res;
                }
                
                dispatcher = SynolixAgent.getDispatcher();

                // A reply with no dccReply makes the next line throw a NullReferenceException,
                // which the outer catch turns into Decision "F".
                ReplyMessage reply = processor.GetDCCInformation(req);

                foreignAmt = reply.dccReply.foreignAmount;
                string rate = reply.dccReply.rate;
                string margin = reply.dccReply.margin;
                string currency = reply.dccReply.foreignCurrencyAlpha;

                // All four figures must be non-empty before an offer is made. The currency checked
                // here is the alpha code, while the response also carries the separate
                // foreignCurrency field.
                if ((String.IsNullOrEmpty(foreignAmt)) ||
                                    (String.IsNullOrEmpty(rate)) ||
                                    (String.IsNullOrEmpty(margin)) ||
                                    (String.IsNullOrEmpty(currency)))
                {
                    logger.LogMessage(MsrLogLevel.Error, "Card Not Present DCC Information is incomplete! - Not offering DCC");
                    // Whatever partial figures arrived are still returned, with Decision "F". On
                    // this path the UI is only sent Closed, not NoDCC as in the catch below.
                    res.ExchangeRate = reply.dccReply.rate;
                    res.ForeignAmount = foreignAmt;
                    res.Margin = reply.dccReply.margin;
                    res.ForeignCurrency = reply.dccReply.foreignCurrency;
                    res.ForeignCurrencyAlpha = reply.dccReply.foreignCurrencyAlpha;
                    res.DccElected = false;
                    res.Decision = "F";
                    UpdateUIDeviceState(DeviceState.Closed);
                    return res;
                }

                if (!String.IsNullOrEmpty(foreignAmt) &&
                                    !String.IsNullOrEmpty(rate) &&
                                    !String.IsNullOrEmpty(margin) &&
                                    !String.IsNullOrEmpty(currency))
                {
                    // Six strings for DisplayDCC: four display lines, then the two currency codes
                    // to choose between. With amount 25.00, rate 1.1, margin 3%, alpha EUR and
                    // foreign amount 27.50, the lines read "Sale Amount: 25.00 USD", "Exchange
                    // Rate: 1.1", "Rate includes 3% margin" and "EUR Amount: EUR 27.50", followed
                    // by "USD" and "EUR".
                    string[] DCCinformation = new string[] 
                    {
                        "Sale Amount: "+ req.TransactionAmount.ToString() + " USD", 
                        "Exchange Rate: " + reply.dccReply.rate,
                        "Rate includes " + reply.dccReply.margin + " margin",
                        reply.dccReply.foreignCurrencyAlpha + " Amount: "+ reply.dccReply.foreignCurrencyAlpha +" "+ foreignAmt,
                        "USD",
                        reply.dccReply.foreignCurrencyAlpha
                        
                    };

                    // DCCNotify is sent before the figures themselves, with the pause below
                    // between the two updates.
                    UpdateUIDeviceState(DeviceState.DCCNotify);
                    Thread.Sleep(1000); //need to stagger the updates for UI until vendor adds a pause

                    // The button flag is cleared before the offer is shown so an earlier press
                    // cannot end this wait and a press answering the offer is not lost. There is
                    // no timeout of its own: the thread checks every half second until a button is
                    // pressed, or the link the request came on drops (the caller gave up), which
                    // ends the inquiry through the catch below.
                    SynolixAgent.setUiButtonPressed(false);
                    UpdateUIDCC(DCCinformation);
                    useraccepted = false;

                    while (SynolixAgent.getUiButtonPressed() == false)
                    {
                        req.CancellationToken.ThrowIfCancellationRequested();
                        Thread.Sleep(500);
                    }

                    // Read only after the press, so it reflects the button the customer chose;
                    // true means the foreign currency was elected.
                    useraccepted = SynolixAgent.getUseDCC();

                    if (useraccepted)
                    {
                       logger.LogMessage(MsrLogLevel.Trace, "User accepted " + reply.dccReply.foreignCurrencyAlpha);
                        res.DccElected = true;
                        res.Decision = "A";
                        // The figures are returned whichever currency is chosen, and only when
                        // foreignCurrency has text. The two branches differ only in DccElected and
                        // the log line.
                        try
                        {
                            if (!String.IsNullOrEmpty(reply.dccReply.foreignCurrency))
                            {
                                res.ExchangeRate = reply.dccReply.rate;
                                res.ForeignAmount = foreignAmt;
                                res.Margin = reply.dccReply.margin;
                                res.ForeignCurrency = reply.dccReply.foreignCurrency;
                                res.ForeignCurrencyAlpha = reply.dccReply.foreignCurrencyAlpha;
                            }
                        }
                        catch (Exception ee)
                        {
                            logger.LogMessage(MsrLogLevel.Trace, "Unable to find DCC information in the reply! " + ee.Message);
                        }



                        UpdateUIDeviceState(DeviceState.Closed);
                    }
                    else
                    {
                        logger.LogMessage(MsrLogLevel.Trace, "User accepted USD");
                        
                        res.DccElected = false;

                        res.Decision = "A";

                        try             
                        {
                            if (!String.IsNullOrEmpty(reply.dccReply.foreignCurrency))
                            {
                                res.ExchangeRate = reply.dccReply.rate;
                                res.ForeignAmount = foreignAmt;
                                res.Margin = reply.dccReply.margin;
                                res.ForeignCurrency = reply.dccReply.foreignCurrency;
                                res.ForeignCurrencyAlpha = reply.dccReply.foreignCurrencyAlpha;
                            }
                        }
                        catch (Exception ee)
                        {
                            logger.LogMessage(MsrLogLevel.Trace, "Unable to find DCC information in the reply! " + ee.Message);
                        }
                        UpdateUIDeviceState(DeviceState.Closed);
                    }

                    logger.LogMessage(MsrLogLevel.Trace, "Finished Card Not Present DCC inquiry");
                    return res;
                }
                else
                {
                    logger.LogMessage(MsrLogLevel.Trace, "Unknown Error obtaining DCC information");
                    UpdateUIDeviceState(DeviceState.NoDCC);
                    UpdateUIDeviceState(DeviceState.Closed);
                    res.Decision = "F";
                    res.DccElected = false;
                    
                    return res;
                }
            }

            catch (Exception e)
            {
                // Any exception ends here, including OperationCanceledException from the button
                // wait and failures from the processor call. The UI gets NoDCC then Closed, and
                // the response gets Decision "F".
                logger.LogMessage(MsrLogLevel.Trace, "Error obtaining DCC information" + e.Message);
                UpdateUIDeviceState(DeviceState.NoDCC);
                UpdateUIDeviceState(DeviceState.Closed);
                res.Decision = "F";
                res.DccElected = false;
                return res;
            }
        }
        /// <summary>
        /// Sends a state to the device UI only if a dispatcher was obtained. A disposed dispatcher
        /// is replaced from SynolixAgent for later calls, but this state is not resent. An aborted
        /// channel is only logged, and any other exception reaches the caller.
        /// </summary>
        private static void UpdateUIDeviceState(DeviceState state)
        {
            if (dispatcher != null)
            {
                try
                {
                    dispatcher.UpdateDeviceState(state);
                }
                catch (ObjectDisposedException)
                {
                    dispatcher = SynolixAgent.getDispatcher();
                }
                catch (System.ServiceModel.CommunicationObjectAbortedException ex)
                {
                    _logger.LogMessage(MsrLogLevel.Error, "3102" + ex.Message);
                }
            }
        }
        /// <summary>
        /// Same handling as UpdateUIDeviceState, applied to the lines of the DCC offer.
        /// </summary>
        private static void UpdateUIDCC(String[] DCCInformation)
        {
            if (dispatcher != null)
            {
                try
                {
                    dispatcher.DisplayDCC(DCCInformation);
                }
                catch (ObjectDisposedException)
                {
                    dispatcher = SynolixAgent.getDispatcher();
                }
                catch (System.ServiceModel.CommunicationObjectAbortedException ex)
                {
                    _logger.LogMessage(MsrLogLevel.Error, "3102" + ex.Message);
                }
            }
        }
    }
}
