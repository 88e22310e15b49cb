/*
 * Plain field container with no behavior: a default transaction amount, check number, tax amount,
 * terminal, store, revenue center and sale-mode flag.
 */
using MsrLib;

namespace WelsaLor
{
  public class FigaroAuthorizeRequestData
  {
    public decimal DefaultTransactionAmount;
    public string CheckNo;
    public decimal TaxAmount;
    public string TerminalId;
    public string StoreId;
    public string RevenueCenter;
    public bool SaleMode;
  }
}
