/*
 * Drives a device through MsrLib, adding form text overrides and an interactive tip prompt.
 * PromptForTip runs a small state machine: it starts at the preset tip choices, moves to keypad
 * entry when the preset step returns Other, and returns the amount once a step reports Done.
 */
using MsrLib;
using System;
using System.Security.Cryptography;
using System.Threading;

namespace WelsaLor.PoiDrivers
{
    internal partial class RbaPoiDriver : MsrLibPoiDriver
    {
        /// <summary>
        /// Names the next tip step; Done ends the loop in PromptForTip.
        /// </summary>
        private enum TipPromptState
        {
            PresetValues,
            Other,
            Done
        }

        /// <summary>
        /// Keypad entry is in minor units: input "250" parses to 250 and is divided by 100, giving
        /// 2.50. Unparsable input, a failed result or no event at all yields 0.00 and Done, while
        /// Cancel goes back to the presets. The timeout comes straight from the request, without
        /// the GetTimeout clamp.
        /// </summary>
        private TipPromptState GetTipOtherAmount(PromptForTipRequest tipreq, out decimal tipAmount)
        {
            tipAmount = 0.00M;
            var opt = new UserInputOptions();
            opt.Prompt = UserInputPrompt.Custom;
            opt.CustomPrompt = "19";
            opt.Mode = UserInputMode.Keypad;
            opt.Format = UserInputFormat.Currency;
            MsrLib.MsrOperationEventArgs evt;
            SingleEventOperationResult r;
            using (var meo = _dev.OpenUserInputOperation(opt))
            {
                r = meo.RunSingleEventOperation(tipreq.CancellationToken, tipreq.Timeout);
                evt = r.Event;
            }
            if (evt == null)
            {
                return TipPromptState.Done;
            }
            if (evt.Result == MsrOperationResult.Cancel)
            {
                return TipPromptState.PresetValues;
            }
            if (evt.Result == MsrOperationResult.Success)
            {
                if (decimal.TryParse(evt.InputData, out tipAmount))
                {
                    tipAmount = tipAmount / 100.00M;
                }
                else {
                    tipAmount = 0.00M;
                }

                return TipPromptState.Done;
            }
            else {
                tipAmount = 0.00M;
                return TipPromptState.Done;
            }
        }

        public override decimal PromptForTip(PromptForTipRequest req)
        {
            var state = TipPromptState.PresetValues;
            decimal amount = 0.00M;
            // A cancelled token ends the loop between steps, and the amount from the last
            // completed step is returned.
            while (state != TipPromptState.Done && !req.CancellationToken.IsCancellationRequested)
            {
                switch (state)
                {
                    case TipPromptState.PresetValues:
                        state = GetTipPresetAmount(req, out amount);
                        break;
                    case TipPromptState.Other:
                        state = GetTipOtherAmount(req, out amount);
                        break;
                    default:
                        return 0.00M;
                }
            }

            return amount;
        }

        public RbaPoiDriver(MsrLib.IMsrDeviceInstance dev) : base(dev) { }

        public override bool SupportsFormEntry => true;

        /// <summary>
        /// Placeholders become an array of FormTextOverride built from each id and value; when
        /// there are none, no parameters are sent.
        /// </summary>
        private object GetCustomFormParameters(FormEntryRequest req)
        {
            if (req.placeholders == null || req.placeholders.Length == 0)
                return null;

            return Array.ConvertAll(req.placeholders, ph => new MsrLib.Rba.FormTextOverride(ph.id, ph.value));
        }

        protected override MsrLib.UserInputOptions CreateUserInputOptions(FormEntryRequest req)
        {
            var opt = new MsrLib.UserInputOptions();
            opt.Mode = UserInputMode.CustomForm;
            opt.CustomForm = req.formId;
            opt.CustomFormParameters = GetCustomFormParameters(req);
            return opt;
        }
    }
}
