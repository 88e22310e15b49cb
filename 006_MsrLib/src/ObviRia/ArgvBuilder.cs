namespace ObviRia
{
  using System;
  using System.Collections.Generic;
  using System.Text;

  class ArgvBuilder
  {
    public string[] _split_args;
    public string[] _fmt_args;
    private string _argv_spec;
    private IArgvBuilderVariableProvider _config;

    /// <summary>
    /// Separates an argument string into distrinct tokens (whitespace
    /// seperated, double-quote escaping supported).
    /// </summary>
    /// <param name="argv_spec">The argument string to split</param>
    /// <returns>An array of each of the distinct tokens</returns>
    public static string[] _SplitArgvSpec(string argv_spec)
    {
      // Null or whitespace-only input yields null rather than an empty array, so callers must
      // handle null.
      if (argv_spec == null) {
        return null;
      }

      argv_spec = argv_spec.Trim();
      if (argv_spec.Length == 0) {
        return null;
      }

      List<string> split_args = new List<string>();
      StringBuilder tmp = new StringBuilder();
      bool is_in_quote = false;
      for (var i=0; i < argv_spec.Length; i++) {
        var ch= argv_spec[i];

        // Whitespace inside double quotes is kept; the quote characters themselves are never
        // copied into a token.
        if (!is_in_quote && char.IsWhiteSpace(ch)) {
          // This is a token boundary
          if (tmp.Length > 0) {
            split_args.Add(tmp.ToString());
            tmp.Length= 0;
          }
        } else if (ch == '"') {
          // Quotes only toggle state, so "a""b" becomes the single token ab and an unclosed quote
          // runs to the end of the input.
          is_in_quote = !is_in_quote;
        } else {
          tmp.Append(ch);
        }
      }

      if (tmp.Length > 0) {
        split_args.Add(tmp.ToString());
      }

      return split_args.ToArray();
    }

    public string[] GetFormattedArguments()
    {
      // Throws if the spec produced no tokens, because _Parse leaves _fmt_args null in that case.
      return (string[])_fmt_args.Clone();
    }

    public ArgvBuilder(string argv_spec, IArgvBuilderVariableProvider config)
    {
      _argv_spec= argv_spec;
      _config= config;
      _split_args= _SplitArgvSpec(argv_spec);
      _Parse();
    }

    /// <summary>
    /// Formats a single command argument, returning a string of the result
    /// </summary>
    public static string FormatArgument(string argspec, IArgvBuilderVariableProvider config)
    {
      return _BuildArg(argspec, config);
    }

    /// <summary>
    /// Each token is expanded independently, so an escape or brace expression cannot span two
    /// tokens.
    /// </summary>
    public void _Parse()
    {
      _fmt_args= null;
      string[] split_args= _split_args;
      if (split_args == null || split_args.Length == 0) {
        return;
      }

      string[] fmt_args= new string[split_args.Length];

      for (var i= 0; i < fmt_args.Length; i++) {
        fmt_args[i]= _BuildArg(split_args[i], _config);
      }

      _fmt_args= fmt_args;
    }

    public enum  VarType
    {
      SpecialVar= 1,
      ConfigVar= 2,
    }

    private static readonly string rot13_src= "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
    private static readonly string rot13_dst= "NOPQRSTUVWXYZABCDEFGHIJKLMnopqrstuvwxyzabcdefghijklm";

    /// <summary>
    /// Records the index boundaries of one brace expression; later stages splice the source text
    /// using these offsets, so they must stay relative to SourceString.
    /// </summary>
    class BraceExpression
    {
      public string SourceString;
      public bool LiteralBrace;
      public bool Obscured;
      public VarType VarType;
      public string VarName;
      public int VarNameStartIdx;
      public int VarNameEndIdx;
      public int AlignStartIdx;
      public int AlignLength;
      public int FormatStringStartIdx;
      public int FormatStringLength;
      public int ExprEndIdx;

      public BraceExpression(string sourceString) {
        SourceString= sourceString;
      }

      public void StartVarName(int index) {
        VarNameStartIdx= index;
      }

      private void EndVarName(int index) {
        // Only the first boundary ends the name, so a later ',' or ':' does not shorten it.
        if (VarNameEndIdx == 0) {
          VarNameEndIdx= index;
          VarName= SourceString.Substring(VarNameStartIdx, index - VarNameStartIdx).Trim();
        }
      }

      public void StartAlign(int index) {
        EndVarName(index);
        AlignStartIdx= index;
      }

      private void EndAlign(int index) {
        EndVarName(index);
        // An AlignStartIdx of zero means "no align field"; this holds because a ',' can never sit
        // at index 0 of an expression.
        if (AlignStartIdx > 0 && AlignLength== 0) {
          AlignLength= index - AlignStartIdx;
        }
      }

      public void StartFormat(int index) {
        EndAlign(index);
        FormatStringStartIdx= index;
      }

      private void EndFormat(int index) {
        EndAlign(index);
        if (FormatStringStartIdx > 0 && FormatStringLength== 0) {
          FormatStringLength= index - FormatStringStartIdx;
        }
      }

      public void EndExpression(int index) {
        EndFormat(index);
        ExprEndIdx= index + 1;
      }

      /// <summary>
      /// Determine the index of the end of the alignment field
      /// </summary>
      /// <returns>End index for the alignment field (exclusive of the comma)</returns>
      public int GetAlignEndIndex() {
        if (AlignLength > 0) {
          return AlignStartIdx + AlignLength;
        }

        // Without an explicit length, the align field ends at ':' or, failing that, just before
        // the closing '}'.
        if (FormatStringStartIdx > 0) {
          return FormatStringStartIdx;
        }

        return ExprEndIdx - 1;
      }

      public string GetFormatString() {
        if (FormatStringLength == 0) {
          return null;
        }

        // Skips the ':' itself, e.g. "{x:D4}" gives "D4".
        return SourceString.Substring(FormatStringStartIdx + 1, FormatStringLength - 1);
      }
    }

    /// <summary>
    /// Parses a potential brace expression
    /// </summary>
    /// <param name="s">The string to parse the brace expression from</param>
    /// <param name="idx">
    /// The initial position of the brace expression in the
    /// string; should point to the '{'
    /// </param>
    /// <returns>A BraceExpression object with information about the content of the brace expresion</returns>
    private static BraceExpression parse_brace_expression(string s, int idx)
    {
      BraceExpression be= new BraceExpression(s);
      int slen= s.Length;

      // skip brace and check for escapes
      idx++;
      if (idx >= slen) {
        return null;
      }

      // check for literal braces
      char ch= s[idx++];
      if (ch == '{') {
        be.LiteralBrace= true;
        return be;
      }

      // A '*' prefix marks the value as obscured; it must be followed by at least one more
      // character.
      if (ch== '*') {
        if (idx >= slen) {
          return null;
        }

        be.Obscured= true;
        ch= s[idx++];
      }

      switch (ch) {
        case '%':
          // This is a special variable which we know the special semantics for
          be.VarType= VarType.SpecialVar;
          break;
        case '@':
          // Easy to type shorthand for config reference
          be.VarType= VarType.ConfigVar;
          break;
        default:
          // This is some unknown var type
          // Technically, this is supposed to be defaulted by the formatter
          // so we will do so here.
          idx--;
          be.VarType= VarType.ConfigVar;
          break;
      }

      int startvarname= idx;
      be.StartVarName(startvarname);
      for (; idx < slen; idx++) {
        char ch1 = s[idx];

        if (ch1 == ',' && be.FormatStringStartIdx == 0) {
          be.StartAlign(idx);
        }
        else if (ch1 == ':') {
          be.StartFormat(idx);
        }
        else if (ch1 == '}') {
          // this is the end, unless followed by another brace
          if (idx + 1 < slen && s[idx + 1] == '}') {
            // next char is a brace
            // we have to stop checking because the expression may not be complete
            // in addition, advancing one extra character along a subexpression
            //  might prematurely end a name or similar
            continue;
          }

          be.EndExpression(idx);
          return be;
        }
      }

      // Reaching the end without a closing brace makes the whole expression invalid.
      return null;
    }

    private static
    object
    GetObjectForBraceExpression(BraceExpression be,
                                IArgvBuilderVariableProvider config)
    {
      return config.GetVariable(be.VarType, be.VarName);
    }

    private static string splice_string(string oldstr, string splicestr,
        int start, int length)
    {
      // Capacity is exactly the length of the result: old length, minus the removed span, plus the
      // inserted text.
      StringBuilder sb= new StringBuilder(oldstr.Length + splicestr.Length - length);
      if (start > 0) {
        sb.Append(oldstr, 0, start);
      }

      sb.Append(splicestr);

      if (start+length < oldstr.Length) {
        sb.Append(oldstr, start+length, oldstr.Length - (start+length));
      }

      return sb.ToString();
    }

    private static void do_rot13(StringBuilder dst, string src) {
      for (var i= 0; i< src.Length; i++) {
        char old_ch= src[i];
        int cidx= rot13_src.IndexOf(old_ch);
        char new_ch= (cidx >= 0) ? rot13_dst[cidx] : old_ch;
        dst.Append(new_ch);
      }
    }

    /// <summary>
    /// The output is a one-digit prefix length, then a type code, then the ROT13 body. For example,
    /// "ab" becomes "11no": prefix length 1, type 1.
    /// </summary>
    public static string ObscureValue(object value)
    {
      if (value == null) {
        return null;
      }

      // Convert.ToString is used so that non-string values can also be obscured.
      var src= Convert.ToString(value);
      StringBuilder dst= new StringBuilder(2+src.Length);
      dst.Append("11");
      do_rot13(dst, src);
      return dst.ToString();
    }

    private static string Unobscure_Rot13(string value)
    {
      StringBuilder dst= new StringBuilder(value.Length);
      do_rot13(dst, value);
      return dst.ToString();
    }

    public static string UnobscureValue(object value)
    {
      if (value == null) {
        return null;
      }

      var src= value.ToString();
      // An empty value is passed through unchanged instead of being rejected.
      if (src.Length == 0) {
        return string.Empty;
      }

      if (src.Length < 2) {
        throw new InvalidOperationException("Invalid obscured value [too short]");
      }

      // unobscure
      if (src[0]< '1' || src[0] > '9') {
        throw new InvalidOperationException("Invalid obscured value [invalid prefix]");
      }

      // The first digit gives how many following characters form the encoding type. For "11no",
      // the type is "1" and the body is "no".
      int prefixlen= src[0] - '0';
      int actual_type= int.Parse(src.Substring(1, prefixlen));
      switch (actual_type) {
        case 1:
          return Unobscure_Rot13(src.Substring(1+prefixlen));
        default:
          throw new InvalidOperationException("Can't decode obscured value with encoding type " + actual_type);
      }
    }

    enum PadToAlignMode
    {
      None= 0,
      Left= 1,
      Center= 2,
      Right= 3,
    }

    /// <summary>
    /// Pad or truncate a string to the specified length, with the specified alignment
    /// </summary>
    /// <param name="s">The original string</param>
    /// <param name="length">The length of string to return</param>
    /// <param name="align">How to align the string</param>
    private static string PadTo(string s, int length, PadToAlignMode align)
    {
      // A negative value means s is longer than length and will be truncated.
      int padchars= length - s.Length;
      if (padchars == 0) {
        // already at desired length -- just pass it back
        return s;
      }

      // Only possible when s is empty, since this implies s.Length == 0.
      if (padchars == length) {
        // previous check suggests that s is empty; pad it by just returning
        // spaces
        return new string(' ', length);
      }

      // check alignment adjustment and handle changes
      int lalign= 0;
      switch (align) {
        case PadToAlignMode.Center:
          // Centering splits the padding and puts the smaller half on the left. For example,
          // padchars 5 gives 2 left and 3 right.
          lalign= padchars / 2;
          break;
        case PadToAlignMode.Right:
          // zero is no adustment
          lalign= padchars;
          break;
      }

      if (lalign != 0) {
        if (lalign < 0) {
          // shift left
          s = s.Substring(-lalign);
        } else if (lalign > 0) {
          // shift right
          StringBuilder sb = new StringBuilder(lalign + s.Length);
          sb.Append(' ', lalign).Append(s);
          s = sb.ToString();
        }

        padchars-= lalign;
      }

      // Whatever remains is padded or cut on the right so the result is always exactly length
      // characters.
      if (padchars < 0) {
        // truncate
        s = s.Substring(0, length);
      } else if (padchars > 0) {
        // pad
        s = s.PadRight(length);
      }

      return s;
    }

    private
    sealed
    class PadToFormatter : IFormattable
    {
      private readonly object _value;
      private readonly PadToAlignMode _align;
      private readonly int _padLength;

      public PadToFormatter(object value, PadToAlignMode align, int padLength) {
        _value= value;
        _align= align;
        _padLength= padLength;
      }

      /// <summary>
      /// A custom formatter takes priority; then IFormattable; then ToString. A null value renders
      /// as blanks of the pad width.
      /// </summary>
      public string ToString(string format, IFormatProvider formatProvider) {
        string s= null;

        if (formatProvider != null) {
          ICustomFormatter formatter= (ICustomFormatter)formatProvider.GetFormat(typeof(ICustomFormatter));
          if (formatter != null) {
            s = formatter.Format(format, _value, formatProvider);
          }
        }

        if (s == null) {
          // no custom formatter or it returned nothing
          if (_value is IFormattable) {
            s = ((IFormattable)_value).ToString(format, formatProvider);
          } else if (_value != null) {
            s = _value.ToString();
          }
        }

        if (s == null) {
          // Unknown what to use for default but if we don't use SOMETHING the
          // pad will fail
          s = new String(' ', _padLength);
        } else {
          // do the pad by special means
          s = PadTo(s, _padLength, _align);
        }

        return s;
      }
    }

    private static PadToAlignMode GetAlignMode(char ch) {
    switch (ch) {
      case '<':
      case 'L':
      case 'l':
        return PadToAlignMode.Left;
      case 'C':
      case 'c':
      case '|':
        return PadToAlignMode.Center;
      case '>':
      case 'R':
      case 'r':
        return PadToAlignMode.Right;
      default:
        return PadToAlignMode.None;
    }
  }

    public
    static
    string _BuildArg(string argspec,
                     IArgvBuilderVariableProvider config)
    {
      StringBuilder sb= new StringBuilder();
      List<object> formatterObjects= new List<object>();
      // The cap of 50 substitutions stops cycles in which an indirect value expands to another
      // {<@name}.
      int depth_counter= 50;

      // indirect expressions first
      var re = new System.Text.RegularExpressions.Regex(@"\{<\@(\w+)\}");
      var m  = re.Match(argspec);
      while (m.Success && depth_counter >= 0) {
        depth_counter--;

        var indirect_name = m.Groups[1].Value;
        var indirect_value = Convert.ToString(config.GetVariable(VarType.ConfigVar, indirect_name));
        // Convert.ToString(null) returns an empty string, so a missing variable simply disappears
        // from the text.
        if (indirect_value == null) {
          indirect_value = string.Empty;
        }

        argspec= splice_string(argspec, indirect_value, m.Groups[0].Index, m.Groups[0].Length);

        m  = re.Match(argspec);
      }

      if (depth_counter < 0) {
        throw new InvalidOperationException("ArgvBuilder: Indirect expression recursion limit exceeded");
      }

      for (var i= 0; i < argspec.Length; i++) {
        char ch= argspec[i];

        if (ch == '\\') {
          i++;
          if (i >= argspec.Length) {
            throw new InvalidOperationException("Invalid argspec: Dangling \\ at end");
          }

          var ch1= argspec[i];
          switch (ch1) {
            case '\\':
              sb.Append(ch1);
              break;
            case 'x': {
              if (i + 2 >= argspec.Length) {
                throw new InvalidOperationException("Invalid argspec: incomplete \\x expression at end");
              }

              // Exactly two hex digits are consumed. For example, \x41 appends 'A'.
              int c = Int32.Parse(argspec.Substring(i+1, 2), System.Globalization.NumberStyles.HexNumber);
              sb.Append((char)c);
              i += 2;
              }
              break;
            case 'u': {
              if (i + 4 >= argspec.Length) {
                throw new InvalidOperationException("Invalid argspec: incomplete \\u expression at end");
              }

              int c = Int32.Parse(argspec.Substring(i+1, 4), System.Globalization.NumberStyles.HexNumber);
              sb.Append((char)c);
              i += 4;
              }
              break;
            case 'n':
              sb.Append('\n');
              break;
            case 'r':
              sb.Append('\r');
              break;
            case 't':
              sb.Append('\t');
              break;
            default:
              throw new InvalidOperationException(string.Format("Invalid argspec: Unknown escape sequence \\{0}", ch1));
          }
        }
        else if (ch == '{') {
          // The brace is copied through because the output is itself a string.Format template;
          // each expression becomes {n...} pointing at formatterObjects[n].
          sb.Append('{');

          // this is a formatter
          BraceExpression be = parse_brace_expression(argspec, i);
          if (be == null) {
            throw new InvalidOperationException(string.Format("Invalid argspec: Invalid brace expression at position {0}", i));
          }

          if (be.LiteralBrace) {
            // Doubling the brace keeps it literal when string.Format runs later.
            sb.Append('{');
            i++;
          } else {
            object val = GetObjectForBraceExpression(be, config);

            if (be.Obscured) {
              // Decoding happens before padding, so the pad width applies to the plain text.
              val= UnobscureValue(val);
            }

            // render format string
            sb.Append(formatterObjects.Count);
            PadToAlignMode align= PadToAlignMode.None;
            // The align field is ',' plus a mode character plus at least one digit. For example,
            // ",>8" means right-aligned to width 8.
            if (be.AlignLength > 2) {
              align= GetAlignMode(argspec[be.AlignStartIdx+1]);
            }
            if (align != PadToAlignMode.None) {
              string min_len_s= argspec.Substring(be.AlignStartIdx+2, be.AlignLength-2);
              int min_len;
              if (!Int32.TryParse(min_len_s, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out min_len)) {
                throw new InvalidOperationException(string.Format("Invalid argspec: Invalid pad size '{0}' at position {1}", min_len_s, be.AlignStartIdx+2));
              }

              val= new PadToFormatter(val, align, min_len);
              // The alignment is consumed by PadToFormatter, so only the ':format}' tail is
              // copied, dropping the ',spec'.
              sb.Append(argspec, be.GetAlignEndIndex(), be.ExprEndIdx - be.GetAlignEndIndex()); 
            } else {
              // With no recognised mode, any ',align' and ':format' text goes straight to
              // string.Format.
              sb.Append(argspec, be.VarNameEndIdx, be.ExprEndIdx - be.VarNameEndIdx);
            }

            formatterObjects.Add(val);

            // skip parsed param
            i = be.ExprEndIdx - 1;
          }
        }
        else {
          sb.Append(ch);
        }
      } // for

      // The literal text and the collected values are combined in one pass; any remaining
      // unbalanced brace makes string.Format throw.
      return string.Format(sb.ToString(), formatterObjects.ToArray());
    }

  }
}
