/*
 * Plain field container: store, terminal, bin value and decimal amount.
 */
namespace WelsaLor
{
  public class DccRateRequest
  {
    public string storeId;
    public string terminalId;
    public string bin;
    public decimal amount;
  }
}
