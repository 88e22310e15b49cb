namespace ObviRia
{
  using System;
  using System.Collections.Generic;

  using MsrLib;

  /**
   * Helper object that encapsulates mechanics of parsing and using
   * BIN mappings for a given configured device.
   * <para>
   * This is encapsulated because in the RBA, BIN mappings are independantly
   * defined for each reader.
   */
  internal class RbaBinMap
  {
    private struct CardTypeMapEntry
    {
      public String Mask;
      public char CardTypeCode;

      public static CardTypeMapEntry Parse(string entry_def)
      {
        CardTypeMapEntry ret= new CardTypeMapEntry();
        // Only entries of exactly 10 characters are parsed: a 9-character mask plus a code. Other
        // entries stay with a null mask and a code of '\0'.
        if (entry_def.Length == 10) {
          ret.Mask = entry_def.Substring(0,9);
          ret.CardTypeCode= entry_def[9];
        }

        return ret;
      }
    }

    private CardTypeMapEntry[] _map;

    public RbaBinMap(string map_definition)
    {
      _map = ParseCardTypeMapDef(map_definition);
    }

    /**
     * <para>Returns the card type for specified bin and source string if one is available
     * <para>Returns default\_value if there is none configured
     */
    public
    char
    GetCardType(string bin, string src, char default_value,
                bool fallback_mode, out bool is_chip_card)
    {
      // The mask is matched against bin and src joined together.
      string card = bin + src;

      is_chip_card= false;
      foreach (CardTypeMapEntry i in _map) {
        if (MsrLibUtil.IsMaskMatch(i.Mask, card)) {
          // A '-' code marks a chip card. In fallback mode the entry is skipped so that a later
          // mask can supply the type.
          if (i.CardTypeCode == '-') {
            is_chip_card= true;

            // Chip Card; but don't have the data -- plan to fallback
            if (fallback_mode) {
              continue;
            }
          }

          return i.CardTypeCode;
        }
      }

      // is_chip_card can be true here if every matching entry was a skipped chip entry.
      return default_value;
    }

    private static CardTypeMapEntry[] ParseCardTypeMapDef(string s)
    {
      List<CardTypeMapEntry> l = new List<CardTypeMapEntry>();
      foreach (string l1 in s.Split(new char[] { ';' })) {
        // Empty segments from a leading, trailing or doubled ';' are ignored.
        if (l1.Length == 0) {
          continue;
        }

        CardTypeMapEntry entry = CardTypeMapEntry.Parse(l1);
        l.Add(entry);
      }

      return l.ToArray();
    }
  }
}
