using System.Linq;
using Freeway.Clients.SoapWebReference;

namespace WelsaLor.Utilities
{
  /// <summary>
  /// A card number or token with its expiry date (MMYY) and card verification number. A number
  /// that is not all digits passing the Luhn check is taken as a token.
  /// </summary>
  public class CardNumber
  {
    private readonly string _masked;
    private readonly string _cardType;

    public CardNumber(string number, string expiryDate, string cvNumber = null)
    {
      Token = number;
      ExpiryDate = expiryDate;
      CvNumber = cvNumber;
    }

    public CardNumber(POSRequest preq)
      : this(preq.CardNumber, preq.ExpiryDate, preq.CvNumber)
    {
      _cardType = preq.CardType;
      TokenType = preq.TokenType;
      _masked = preq.MaskedCardNumber;
    }

    /// <summary>The request's card with what the reply tells of it (token, expiry, masked number).</summary>
    public CardNumber(POSRequest preq, TransactionResponse trsp)
      : this(preq)
    {
      Token = trsp.Token ?? Token;
      ExpiryDate = trsp.ExpiryDate ?? ExpiryDate;
      _masked = trsp.MaskedCardNumber ?? _masked;
    }

    public CardNumber(TransactionResponse trsp)
      : this(trsp.Token, trsp.ExpiryDate)
    {
      _masked = trsp.MaskedCardNumber;
    }

    public CardNumber(RequestMessage req)
      : this(req.card?.accountNumber, req.card?.expirationMonth + req.card?.expirationYear, req.card?.cvNumber)
    {
      _cardType = req.card?.cardType;
    }

    /// <summary>The card number or token as sent to the gateway.</summary>
    public string Token { get; private set; }
    public string ExpiryDate { get; private set; }
    public string CvNumber { get; private set; }
    public string TokenType { get; private set; }

    public bool IsToken
    {
      get { return !string.IsNullOrEmpty(Token) && !IsLuhnValid(Token); }
    }

    /// <summary>The card type given, else "token" for a token.</summary>
    public string CardType
    {
      get { return _cardType ?? (IsToken ? "token" : null); }
    }

    public string ExpiryMonth
    {
      get { return ExpiryDate != null && ExpiryDate.Length >= 4 ? ExpiryDate.Substring(0, 2) : null; }
    }

    public string ExpiryYear
    {
      get { return ExpiryDate != null && ExpiryDate.Length >= 4 ? ExpiryDate.Substring(2, 2) : null; }
    }

    /// <summary>The masked number given, else the first six and last four digits with X between (a token shows its last four only).</summary>
    public string MaskedCardNumber
    {
      get { return _masked ?? Mask(IsToken ? 0 : 6); }
    }

    public string MaskedLastFour
    {
      get { return Mask(0); }
    }

    private string Mask(int first)
    {
      if (string.IsNullOrEmpty(Token) || Token.Length <= first + 4)
        return Token;
      return Token.Substring(0, first) + new string('X', Token.Length - first - 4) + Token.Substring(Token.Length - 4);
    }

    private static bool IsLuhnValid(string number)
    {
      if (!number.All(char.IsDigit))
        return false;
      int sum = 0;
      for (int i = 0; i < number.Length; i++)
      {
        int d = number[number.Length - 1 - i] - '0';
        if (i % 2 == 1)
          d = d * 2 > 9 ? d * 2 - 9 : d * 2;
        sum += d;
      }
      return sum % 10 == 0;
    }
  }
}
