using MsrLib;
using MsrLib.Rba;
using System;

namespace WelsaLor.PoiDrivers
{
    internal partial class RbaPoiDriver
    {
        /// <summary>
        /// The tip form: buttons 1 to 3 show the presets, button 4 asks for another amount.
        /// </summary>
        private const string TipFormId = "TIP.K3Z";

        /// <summary>
        /// Shows the three presets and "Other". A preset gives its percentage of the base amount,
        /// rounded to cents; "Other" goes on to the typed amount; anything else ends with zero.
        /// </summary>
        private TipPromptState GetTipPresetAmount(PromptForTipRequest tipreq, out decimal tipAmount)
        {
            tipAmount = 0.00M;
            var presets = new[] { tipreq.Value1, tipreq.Value2, tipreq.Value3 };
            var opt = new UserInputOptions();
            opt.Mode = UserInputMode.CustomForm;
            opt.CustomForm = TipFormId;
            opt.CustomFormParameters = new FormParameter[] {
                new FormTextOverride("BTN1", presets[0].Label),
                new FormTextOverride("BTN2", presets[1].Label),
                new FormTextOverride("BTN3", presets[2].Label),
                new FormTextOverride("BTN4", "Other") };
            MsrLib.MsrOperationEventArgs evt;
            using (var meo = _dev.OpenUserInputOperation(opt))
            {
                evt = meo.RunSingleEventOperation(tipreq.CancellationToken, tipreq.Timeout).Event;
            }
            if (evt == null || evt.Result != MsrOperationResult.Success)
            {
                return TipPromptState.Done;
            }
            if (evt.InputData == "4")
            {
                return TipPromptState.Other;
            }
            int button;
            if (int.TryParse(evt.InputData, out button) && button >= 1 && button <= 3)
            {
                tipAmount = Math.Round(tipreq.BaseAmount * presets[button - 1].Percent / 100.00M, 2);
            }
            return TipPromptState.Done;
        }
    }
}
