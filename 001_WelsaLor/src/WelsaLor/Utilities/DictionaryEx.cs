using System.Collections.Generic;

namespace WelsaLor.Utilities
{
  public class DictionaryEx<TKey, TValue> : Dictionary<TKey, TValue>
  {
    public bool HasEntry(TKey key)
    {
      return ContainsKey(key);
    }
  }
}
