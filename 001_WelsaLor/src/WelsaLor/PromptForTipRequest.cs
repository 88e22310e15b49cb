using System.Threading;

namespace WelsaLor
{
    /// <summary>
    /// A preset tip: a percentage of the base amount and the label the device shows for it.
    /// </summary>
    public class TipLabelAndValue
    {
        public TipLabelAndValue(int percent)
        {
            Percent = percent;
            Label = percent + "%";
        }

        public int Percent { get; set; }
        public string Label { get; set; }
    }

    /// <summary>
    /// Asks the device for a tip on BaseAmount: one of three presets or a typed amount.
    /// </summary>
    public class PromptForTipRequest
    {
        public CancellationToken CancellationToken;
        public int Timeout = 120000;
        public decimal BaseAmount;
        public TipLabelAndValue Value1;
        public TipLabelAndValue Value2;
        public TipLabelAndValue Value3;
    }
}
