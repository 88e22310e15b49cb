/*
 * Converts a CPX device configuration to and from the V2 INI text format.
 * V2ConfigFormatter.WriteConfig walks a DeviceConfiguration and writes its sections in a fixed
 * order through small one-line writing helpers. It escapes script commands with QuoteString and
 * writes card-type flags as letters. V2ConfigFileParser receives one IniFileEntry at a time
 * through ProcessIniEntry, which routes each entry by section class and name to a handler that
 * fills the same DeviceConfiguration. List-valued sections gather into fields between SectionStart
 * and SectionEnd and are published at SectionEnd. Failures are caught per entry and kept for
 * GetErrors and GetWarnings, so one bad line does not stop the rest of the parse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Reflection;
using MsrLib;
using ZalroNo;
using static ZalroNo.ConfigObject;
using static ZalroNo.TxnObject;

namespace ObviRia
{
    /// <summary>
    /// CPX native driver (still implemented in terms of B2), but using some extra APIs I also had to add
    /// in B2.dll
    /// </summary>
    partial class CpxMsrDevice : MsrDeviceDriverBase, IMsrDeviceDriver, IDisposable, IArgvBuilderVariableProvider
    {
        #region INI Save support

        /// <summary>
        /// Saves config information to V2 INI files.
        /// </summary>
        /// <remarks>
        /// Note: this object does NOT close the provided stream.
        /// </remarks>
        public partial class V2ConfigFormatter
        {
            // =================================================================
            // Public Interface

            public static string QuoteString(string s, bool forceQuotes)
            {
                // The escaped text is built in sb, and shouldQuote records whether any character
                // needed escaping. The result is wrapped in double quotes when that happened, when
                // forceQuotes is set, or when the text is empty or starts or ends with a space.
                // UnescapeString in the parser reverses each escape form produced here.
                bool shouldQuote = false;
                StringBuilder sb = new StringBuilder(s.Length);
                for (int i = 0; i < s.Length; i++)
                {
                    char ch = s[i];
                    // A literal '[' opens every escape sequence, so it is doubled, and
                    // UnescapeString turns "[[" back into a single '['. Example: a[b becomes a[[b,
                    // and the whole value is then quoted.
                    if (ch == '[')
                    {
                        shouldQuote = true;
                        sb.Append("[[");
                    }
                    else
                    {
                        // Letters, digits, punctuation and symbols are copied unchanged. The
                        // double quote is the exception: it leaves the switch through the break
                        // and gets escaped, because it delimits quoted values. Categories not
                        // listed here, such as separators, control, format and surrogate
                        // characters, also fall through to the escaping code below.
                        switch (Char.GetUnicodeCategory(ch))
                        {
                            case UnicodeCategory.UppercaseLetter:
                            case UnicodeCategory.LowercaseLetter:
                            case UnicodeCategory.TitlecaseLetter:
                            case UnicodeCategory.ModifierLetter:
                            case UnicodeCategory.OtherLetter:
                            case UnicodeCategory.DecimalDigitNumber:
                            case UnicodeCategory.LetterNumber:
                            case UnicodeCategory.OtherNumber:
                            case UnicodeCategory.ConnectorPunctuation:
                            case UnicodeCategory.DashPunctuation:
                            case UnicodeCategory.OpenPunctuation:
                            case UnicodeCategory.ClosePunctuation:
                            case UnicodeCategory.InitialQuotePunctuation:
                            case UnicodeCategory.FinalQuotePunctuation:
                            case UnicodeCategory.OtherPunctuation:
                            case UnicodeCategory.MathSymbol:
                            case UnicodeCategory.CurrencySymbol:
                            case UnicodeCategory.OtherSymbol:
                            case UnicodeCategory.OtherNotAssigned: // e.g. URDU RUPEE MARK
                                if (ch != '"')
                                {
                                    sb.Append(ch);
                                    continue;
                                }
                                break;
                        }

                        // Every character that reaches this point forces quoting, and that
                        // includes a plain space. So any text with an inner space comes out
                        // quoted, e.g. Hi there becomes "Hi there".
                        shouldQuote = true;

                        // Otherwise, we must escape it
                        if (ch < 0x20)
                        {
                            // A character below 0x20 is written by name inside brackets, using
                            // RbaUtil.GetControlName. UnescapeString maps that name back to the
                            // character with RbaUtil.GetControlChar.
                            shouldQuote = true;
                            sb.Append('[');
                            sb.Append(RbaUtil.GetControlName((byte)ch));
                            sb.Append(']');
                        }
                        else if (ch == ' ')
                        {
                            // A space is kept as it is, and the quotes added below enclose it,
                            // including when it sits at either end.
                            sb.Append(' ');
                        }
                        else
                        {
                            shouldQuote = true;
                            // Any other character becomes [U+XXXX] with four uppercase hex digits,
                            // e.g. '"' becomes [U+0022]. A character outside the Basic
                            // Multilingual Plane arrives as two surrogate chars, so it is escaped
                            // as two such sequences.
                            sb.AppendFormat("[U+{0:X4}]", (int)ch);
                        }
                    }
                }

                // Empty text is quoted so the value is still a visible pair of quotes. Leading or
                // trailing spaces are quoted so the spaces are enclosed. Example: " abc" is
                // written with surrounding double quotes even though it needs no escapes.
                if (forceQuotes || shouldQuote || sb.Length == 0 || sb[0] == ' ' || sb[sb.Length - 1] == ' ')
                {
                    sb.Insert(0, '"');
                    sb.Append('"');
                }

                return sb.ToString();
            }

            // =================================================================
            // Helpers

            private static string FormatCardTypeFlags(CardTypeFlags flags)
            {
                // One letter is appended per set flag, in the fixed order I, V, T, O, L, which are
                // the same letters ParseCardTypeDefinition accepts. Example: Interac plus
                // LuhnCheck gives IL. Interac is tested against all of its bits, while the other
                // flags are tested against any bit.
                StringBuilder sb = new StringBuilder();
                if ((flags & CardTypeFlags.Interac) == CardTypeFlags.Interac) sb.Append('I');
                if ((flags & CardTypeFlags.VisaFallbackMagic) != 0) sb.Append('V');
                if ((flags & CardTypeFlags.PromptForTip) != 0) sb.Append('T');
                if ((flags & CardTypeFlags.PromptForCashback) != 0) sb.Append('O');
                if ((flags & CardTypeFlags.LuhnCheck) != 0) sb.Append('L');
                // With no flags set, a single space is returned instead of an empty field.
                // ParseBinMapEntry trims the field and ParseCardTypeDefinition skips spaces, so it
                // reads back as CardTypeFlags.None.
                return sb.Length == 0 ? " " : sb.ToString();
            }

            /// <summary>
            /// WriteComment, WriteKeyless and each WriteEntry overload emit exactly one line to tw.
            /// Keyless lines carry list-style data such as bin map rows, prompts, script commands
            /// and CA keys.
            /// </summary>
            void WriteComment(string comment)
            {
                tw.WriteLine("; " + comment);
            }

            void WriteKeyless(string value)
            {
                tw.WriteLine(value);
            }

            void WriteEntry(string key, string value)
            {
                tw.WriteLine(key + "=" + value);
            }

            void WriteEntry(string key, bool value)
            {
                // bool.ToString gives True or False, which ParseBool accepts in any letter case.
                tw.WriteLine(key + "=" + value.ToString());
            }

            void WriteEntry(string key, int value)
            {
                tw.WriteLine(key + "=" + value.ToString());
            }

            /// <summary>
            /// A null or empty value writes no line at all, so the key is left out of the file
            /// rather than written as Key=.
            /// </summary>
            void WriteNonBlank(string key, string value)
            {
                if (String.IsNullOrEmpty(value))
                {
                    return;
                }

                WriteEntry(key, value);
            }

            void BeginSection(string name)
            {
                BeginSection(null, name);
            }

            /// <summary>
            /// A class name gives a header of the form [Class:Name], e.g. [Script:Init]. A null or
            /// empty class gives a plain [Name]. ProcessIniEntry routes on the class part first and
            /// on the name only for classless sections.
            /// </summary>
            void BeginSection(string className, string name)
            {
                string qualifiedName;

                if (!String.IsNullOrEmpty(className))
                {
                    qualifiedName = className + ":" + name;
                }
                else
                {
                    qualifiedName = name;
                }

                tw.WriteLine(String.Format("[{0}]", qualifiedName));
            }

            void EndSection()
            {
                // Each section is closed by a blank line.
                tw.WriteLine();
            }

            /// <summary>
            /// Commands are written in order, one per line. A nonzero Duration is written as
            /// Duration,Command, and a zero Duration as the bare command, which ParseScriptCommand
            /// reads back as Duration 0. Each command text goes through the one-argument
            /// QuoteString.
            /// </summary>
            void WriteScript(string scriptName, CpxScriptCommand[] commands)
            {
                BeginSection("Script", scriptName);

                foreach (CpxScriptCommand cmd in commands)
                {
                    if (cmd.CanSelfExecute)
                    {
                        // The warning is written as an INI comment directly above the affected
                        // command, and the command itself is still written.
                        WriteComment("WARNING: the following command is marked as self-execute and will probably not work");
                    }

                    string cmdLine = QuoteString(cmd.Command);

                    if (cmd.Duration != 0)
                    {
                        WriteKeyless(String.Format("{0},{1}", cmd.Duration, cmdLine));
                    }
                    else
                    {
                        WriteKeyless(cmdLine);
                    }
                }

                EndSection();
            }
            
            #region Generate V2 INI file from internal representation (DeviceConfiguration)

            /// <summary>
            /// Sections are written in this order: Meta, Main, BinMap, one Strings section per
            /// language, SecurePrompts, the Init and Idle scripts, EMV, each RID followed by its
            /// AIDs, and CAKeys. Meta, BinMap, StringTable and SecurePrompts are skipped when null.
            /// B2ConfigObject with its Host, Terminal, EMV, RIDList and CAKeys, plus Read, Init,
            /// Idle and their script arrays, are read without checks and must be set.
            /// </summary>
            public void WriteConfig(DeviceConfiguration cfg)
            {
                if (cfg.Meta != null)
                {
                    BeginSection("Meta");
                    WriteNonBlank("Description", cfg.Meta.Description);
                    WriteNonBlank("ScriptVersion", cfg.Meta.ScriptVersion);
                    EndSection();
                }

                HostProperties host = cfg.B2ConfigObject.Host;
                TerminalProperties term = cfg.B2ConfigObject.Terminal;
                ContactlessProperties cl = cfg.B2ConfigObject.Contactless;

                BeginSection("Main");
                WriteEntry("MacCalculatorType", cfg.MacCalculatorType.ToString());
                WriteEntry("HostSupportType", cfg.HostSupportType.ToString());
                WriteEntry("MerchantId", host.MerchantID);
                WriteEntry("TerminalId", host.TerminalID);
                WriteEntry("EnableDebitCashback", term.EnableDebitCashback);
                WriteEntry("EnableTip", term.EnableDebitTip);
                WriteEntry("MerchantLanguage", GetLanguageCode(term.MerchantLanguage));
                WriteEntry("MCC", term.MerchantCatCode);
                WriteComment("Timeouts are in milliseconds");
                WriteEntry("CardEntryTimeout", term.CardEntryTimeout.ToString());
                WriteEntry("StandardEntryTimeout", term.StandardEntryTimeout.ToString());
                WriteEntry("PinEntryTimeout", term.PINEntryTimeout.ToString());
                WriteComment("Maximum number of attempts to read a magnetic strip before giving up");
                // The value is stored in Read.RetryLimit but written under the Main key
                // MaxReadAttempts, which ProcessMainEntry maps back to the same field.
                WriteEntry("MaxReadAttempts", cfg.Read.RetryLimit);
                WriteEntry("PesterForCardRemoval", cfg.PesterForCardRemoval);
                EndSection();

                // BinMap is written only when both the table and its Entries array exist.
                if (cfg.BinMap != null && cfg.BinMap.Entries != null)
                {
                    BeginSection("BinMap");
                    foreach (BinMapEntry bme in cfg.BinMap.Entries)
                    {
                        // The line holds six comma-separated fields: start, end, service code, one
                        // type code, flag characters and chip letter. ParseBinMapEntry reads a
                        // one-letter type code from this same layout.
                        WriteKeyless(String.Format("{0},{1},{2},{3},{4},{5}",
                            bme.BinStart, bme.BinEnd,
                            bme.ServiceCode,
                            bme.CardType.CardTypeCode,
                            FormatCardTypeFlags(bme.CardType.Flags),
                            (bme.ChipMode == ChipMode.UnsupportedChipCard ? "U" : (bme.RequireChip ? "C" : "S"))
                            ));
                    }
                    EndSection();
                }

                if (cfg.StringTable != null)
                {
                    // StringTable keys are Language values stored as int. Each language with at
                    // least one string gets its own Strings section, and languages with no strings
                    // produce no section.
                    foreach (KeyValuePair<int, Dictionary<string, string>> pair in cfg.StringTable)
                    {
                        if (pair.Value.Count == 0)
                            continue;

                        Language lang = (Language)pair.Key;
                        string code = GetLanguageCode(lang);
                        BeginSection("Strings", code);

                        foreach (KeyValuePair<string, string> valuePair in pair.Value)
                        {
                            // Keys and values are written without escaping, and
                            // ProcessStringsEntry stores entry values exactly as they arrive.
                            WriteEntry(valuePair.Key, valuePair.Value);
                        }

                        EndSection();
                    }
                }

                if (cfg.SecurePrompts != null)
                {
                    BeginSection("SecurePrompts");

                    foreach (CpxRegisteredPrompt prompt in cfg.SecurePrompts)
                    {
                        // Each prompt is written as "text":NN:mac, with the index padded to at
                        // least two digits, so index 5 gives 05. ParseRegisteredPrompt splits this
                        // line on ':' and unescapes the quoted text.
                        WriteKeyless(String.Format("\"{0}\":{1:00}:{2}",
                            prompt.Text,
                            prompt.Index,
                            prompt.Mac));
                    }

                    EndSection();
                }

                // Init and Idle are written under the names that ProcessScriptDefinition
                // recognises when it refills cfg.Init and cfg.Idle.
                WriteScript("Init", cfg.Init.InitScript);
                WriteScript("Idle", cfg.Idle.IdleScript);

                EMVProperties emv = cfg.B2ConfigObject.EMV;

                BeginSection("EMV");
                // The Enabled key is always written, but the other EMV keys are written only when
                // EMV is enabled.
                WriteEntry("Enabled", emv.EnableEMV);
                
                if (emv.EnableEMV)
                {
                    WriteEntry("TerminalCapabilities", emv.TerminalCapabilities);
                    WriteEntry("AdditionalTerminalCapabilities", emv.AdditionalTerminalCapabilities);
                    WriteEntry("CountryCode", emv.CountryCode);
                    WriteEntry("CurrencyCode", emv.CurrencyCode);
                    WriteEntry("TerminalType", emv.TerminalType);
                }
                EndSection();

                // Each RID gets its own [RID:id] section holding only its Name. Its AIDs follow
                // right after it, each as a separate [AID:id] section.
                foreach (RIDProperties rid in cfg.B2ConfigObject.RIDList)
                {
                    BeginSection("RID", rid.RID);
                    WriteEntry("Name", rid.Name);
                    EndSection();
                    foreach (AIDProperties aid in rid.AIDList)
                    {
                        BeginSection("AID", aid.AID);
                        WriteEntry("Name", aid.Name);
                        WriteEntry("EnablePartialSelection", aid.EnablePartialSelection);
                        WriteEntry("EnableFallback", aid.EnableFallback);
                        WriteEntry("AppVersion", aid.AppVersion);
                        WriteEntry("MaxTargetPercentage", aid.MaxTargetPercentage);
                        WriteEntry("TargetPercentage", aid.TargetPercentage);
                        WriteEntry("Threshold", aid.Threshold);
                        WriteEntry("FloorLimit", aid.FloorLimit);
                        WriteEntry("TACDefault", aid.TACDefault);
                        WriteEntry("TACDenial", aid.TACDenial);
                        WriteEntry("TACOnline", aid.TACOnline);
                        WriteEntry("DefaultTDOL", aid.DefaultTDOL);
                        WriteEntry("DefaultDDOL", aid.DefaultDDOL);
                        EndSection();
                    }
                }

                BeginSection("CAKeys");
                WriteComment("Format: RID,Index,ExpiryDate,Modulus,ExpiryDate,Hash (no spaces!)");
                foreach (CAKey key in cfg.B2ConfigObject.CAKeys)
                {
                    WriteKeyless(FormatGlobalCAKeyLine(key));
                }
                EndSection();
            }

            #endregion
        }

        #endregion

        #region INI Loading support
        
        #region Extended configuration

        /// <summary>
        /// In CPX v2, AIDProperties are actually extended to include features like CardType, which is
        /// useful to assign a label and UI to certain AIDs at run-time.
        /// </summary>
        public class AIDPropertiesEx : AIDProperties
        {
            private CardTypeDefinition _cardType;

            public AIDPropertiesEx()
            {
            }

            /// <summary>
            /// Holds the CardTypeDefinition attached to this AID; it stays null until it is
            /// assigned.
            /// </summary>
            public CardTypeDefinition CardType
            {
                get { return _cardType; }
                set { _cardType = value; }
            }
        }

        #endregion

        partial class V2ConfigFileParser
        {
            /// <summary>
            /// These lists collect messages across all entries. ProcessIniEntry adds one error per
            /// failed entry, and ParseLanguageCode adds warnings and errors itself without
            /// throwing.
            /// </summary>
            private readonly List<string> _warnings = new List<string>();
            private readonly List<string> _errors = new List<string>();

            /// <summary>
            /// Every handler writes into this configuration in place; the parser never builds a new
            /// one.
            /// </summary>
            private readonly DeviceConfiguration cfg;

            /// <summary>
            /// Returns null rather than an empty array when nothing has been recorded, so callers
            /// must check for null.
            /// </summary>
            public string[] GetErrors()
            {
                return _errors.Count == 0 ? null : _errors.ToArray();
            }

            public string[] GetWarnings()
            {
                return _warnings.Count == 0 ? null : _warnings.ToArray();
            }

            /// <summary>
            /// Maps upper-cased RID strings to their RIDProperties, so that a second section for
            /// the same RID is rejected.
            /// </summary>
            private Dictionary<string, RIDProperties> ridCache = new Dictionary<string, RIDProperties>();

            private Dictionary<string, AIDProperties> aidCache = new Dictionary<string, AIDProperties>();

            private AIDPropertiesEx defaultAid = new AIDPropertiesEx();

            public V2ConfigFileParser(DeviceConfiguration configObject)
            {
                this.cfg = configObject;
            }

            /// <summary>
            /// Only the exact base Exception type is hidden. The parser's own checks throw plain
            /// Exception with a readable message, while framework exceptions such as
            /// FormatException keep their type name as a prefix.
            /// </summary>
            private static bool ShouldLogExceptionType(Type t)
            {
                if (t == typeof(Exception))
                    return false;

                return true;
            }

            /// <summary>
            /// Call this once per INI entry in file order, including the SectionStart and
            /// SectionEnd entries. Several handlers create state at SectionStart and publish it at
            /// SectionEnd, so skipping those entries breaks them. Section class and name are
            /// matched case-insensitively, and unknown sections and FileEnd are ignored.
            /// </summary>
            public void ProcessIniEntry(IniFileEntry entry)
            {
                if (entry.EntryType == IniEntryType.FileEnd)
                    return;

                try
                {
                    // A section without a class part, e.g. [Main], is matched by its name. A
                    // section with one, e.g. [Script:Init], is matched by its class, and the
                    // handler reads the name itself.
                    switch (entry.SectionClass.ToLowerInvariant())
                    {
                        case "":
                            switch (entry.SectionName.ToLowerInvariant())
                            {
                                case "meta":
                                    ProcessMetaEntry(entry);
                                    break;

                                case "main":
                                    ProcessMainEntry(entry);
                                    break;

                                case "binmap":
                                    ProcessBinMap(entry);
                                    break;

                                case "cardtypes":
                                    ProcessCardTypes(entry);
                                    break;

                                case "secureprompts":
                                    ProcessSecurePrompts(entry);
                                    break;

                                case "emv":
                                    ProcessEmvEntry(entry);
                                    break;

                                case "cakeys":
                                    ProcessCaKeys(entry);
                                    break;
                            }
                            break;

                        case "script":
                            ProcessScriptDefinition(entry);
                            break;

                        case "strings":
                            ProcessStringsEntry(entry);
                            break;

                        case "rid":
                            ProcessRidEntry(entry);
                            break;

                        case "aid":
                            ProcessAidEntry(entry);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("Error at line {0}", entry.LineNumber);
                    if (entry.EntryType == IniEntryType.Entry && !String.IsNullOrEmpty(entry.Key))
                    {
                        sb.AppendFormat("({0})", entry.Key);
                    }
                    sb.Append(": ");

                    Type t = ex.GetType();

                    // A FormatException from Int32.Parse, for example, appears as FormatException:
                    // followed by its message.
                    if (ShouldLogExceptionType(t))
                        sb.Append(t.Name).Append(": ");

                    sb.Append(ex.Message);

                    _errors.Add(sb.ToString());
                }
            }
            
            /// <summary>
            /// The section start creates a fresh MetadataConfiguration, replacing any earlier one.
            /// Later Description and ScriptVersion entries write into it, and any other keys are
            /// ignored.
            /// </summary>
            private void ProcessMetaEntry(IniFileEntry entry)
            {
                if (entry.EntryType == IniEntryType.SectionStart)
                {
                    cfg.Meta = new MetadataConfiguration();
                    return;
                }

                if (entry.EntryType != IniEntryType.Entry)
                {
                    return;
                }

                switch (entry.Key.ToLowerInvariant())
                {
                    case "description":
                        cfg.Meta.Description = entry.Value;
                        break;

                    case "scriptversion":
                        cfg.Meta.ScriptVersion = entry.Value;
                        break;
                }
            }

            /// <summary>
            /// Parses case-insensitively.
            /// </summary>
            public static T ParseEnum<T>(string value)
            {
                return ParseEnum<T>(value, true);
            }

            /// <summary>
            /// Enum.Parse failures are wrapped in a plain Exception that lists every name of T. The
            /// text says flags for [Flags] enums and values otherwise. Example: an unknown name x
            /// gives Invalid enum value 'x': Valid values are: followed by the names separated by
            /// spaces. Enum.Parse also accepts numeric strings.
            /// </summary>
            public static T ParseEnum<T>(string value, bool ignoreCase)
            {
                try
                {
                    return (T)Enum.Parse(typeof(T), value, ignoreCase);
                }
                catch (Exception ex) when (ex is ArgumentException || ex is OverflowException)
                {
                    StringBuilder errorMessage = new StringBuilder();
                    errorMessage.AppendFormat("Invalid enum value '{0}': Valid ", value);
                    if (typeof(T).IsDefined(typeof(FlagsAttribute), false))
                    {
                        errorMessage.Append("flag");
                    }
                    else
                    {
                        errorMessage.Append("value");
                    }
                    errorMessage.Append("s are: ");
                    string[] names = Enum.GetNames(typeof(T));
                    errorMessage.Append(String.Join(" ", names));
                    throw new Exception(errorMessage.ToString(), ex);
                }
            }

            /// <summary>
            /// Accepts only True or False, in any letter case. Anything else throws, including
            /// null, 1 and yes.
            /// </summary>
            public static bool ParseBool(string value)
            {
                if (Boolean.TrueString.Equals(value, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (Boolean.FalseString.Equals(value, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                throw new Exception(String.Format("Got '{0}', valid values are {1} or {2}", value,
                    Boolean.TrueString, Boolean.FalseString));
            }
            
            /// <summary>
            /// Matching is case-sensitive. en and fr are accepted, English and French are accepted
            /// with a warning, and anything else records an error and returns (Language)(-1)
            /// instead of throwing. Because nothing is thrown, ProcessIniEntry adds no second error
            /// for the same entry.
            /// </summary>
            public Language ParseLanguageCode(string s)
            {
                switch (s)
                {
                    case "en":
                        return Language.English;
                        
                    case "fr":
                        return Language.French;

                    case "English":
                        _warnings.Add("ParseLanguageCode(): Interpreting 'English' as 'en'");
                        return Language.English;

                    case "French":
                        _warnings.Add("ParseLanguageCode(): Interpreting 'French' as 'fr'");
                        return Language.French;

                    default:
                        string erm = "ParseLanguageCode(): Invalid language code '" + s + "'";
                        _errors.Add(erm);
                        return (Language)(-1);
                }
            }
            
            /// <summary>
            /// Only key entries are handled here. Keys are matched case-insensitively, unknown keys
            /// are ignored, and each recognised key overwrites the earlier value, so the last
            /// occurrence wins.
            /// </summary>
            private void ProcessMainEntry(IniFileEntry entry)
            {
                if (entry.EntryType != IniEntryType.Entry)
                {
                    return;
                }

                switch (entry.Key.ToLowerInvariant())
                {
                    case "pesterforcardremoval":
                        cfg.PesterForCardRemoval = ParseBool(entry.Value);
                        break;

                    case "maccalculatortype":
                        cfg.MacCalculatorType = ParseEnum<MacCalculatorType>(entry.Value);
                        break;

                    case "hostsupporttype":
                        cfg.HostSupportType = ParseEnum<HostSupporType>(entry.Value);
                        break;

                    case "merchantid":
                        cfg.B2ConfigObject.Host.MerchantID = entry.Value;
                        break;

                    case "terminalid":
                        cfg.B2ConfigObject.Host.TerminalID = entry.Value;
                        break;

                    case "enabledebitcashback":
                        cfg.B2ConfigObject.Terminal.EnableDebitCashback = ParseBool(entry.Value);
                        break;

                    case "enabletip":
                        cfg.B2ConfigObject.Terminal.EnableDebitTip = ParseBool(entry.Value);
                        break;

                    case "merchantlanguage":
                        cfg.B2ConfigObject.Terminal.MerchantLanguage = ParseLanguageCode(entry.Value);
                        break;

                    case "mcc":
                        cfg.B2ConfigObject.Terminal.MerchantCatCode = entry.Value;
                        break;

                    case "cardentrytimeout":
                        // The timeouts and MaxReadAttempts use Int32.Parse. A value that is not a
                        // number throws, ProcessIniEntry reports it, and the earlier value is
                        // kept.
                        cfg.B2ConfigObject.Terminal.CardEntryTimeout = Int32.Parse(entry.Value);
                        break;

                    case "pinentrytimeout":
                        cfg.B2ConfigObject.Terminal.PINEntryTimeout = Int32.Parse(entry.Value);
                        break;

                    case "standardentrytimeout":
                        cfg.B2ConfigObject.Terminal.StandardEntryTimeout = Int32.Parse(entry.Value);
                        break;

                    case "maxreadattempts":
                        cfg.Read.RetryLimit = Int32.Parse(entry.Value);
                        break;
                }
            }

            /// <summary>
            /// The section name is re-parsed as a language code for every entry, so an invalid code
            /// adds one error per entry in that section.
            /// </summary>
            private void ProcessStringsEntry(IniFileEntry entry)
            {
                if (entry.EntryType != IniEntryType.Entry)
                {
                    return;
                }

                // "[Strings:en]" holds the strings of one language, as WriteConfig writes them.
                cfg.AddString((int)ParseLanguageCode(entry.SectionName), entry.Key, entry.Value);
            }

            /// <summary>
            /// The type code is kept exactly as given, and one flag is ORed in per letter of
            /// specialCode. Spaces are skipped and any other character throws. Example: code X with
            /// flags IT gives Interac | PromptForTip.
            /// </summary>
            private static CardTypeDefinition ParseCardTypeDefinition(string typeCode, string specialCode)
            {
                CardTypeDefinition ctd = new CardTypeDefinition();
                ctd.CardTypeCode = typeCode;
                CardTypeFlags flags = CardTypeFlags.None;
                foreach (char c in specialCode)
                {
                    switch (c)
                    {
                        case ' ':
                            // NOP
                            break;
                            
                        case 'I':
                            flags |= CardTypeFlags.Interac;
                            break;

                        case 'V':
                            flags |= CardTypeFlags.VisaFallbackMagic;
                            break;
                            
                        case 'T':
                            flags |= CardTypeFlags.PromptForTip;
                            break;
                            
                        case 'O':
                            flags |= CardTypeFlags.PromptForCashback;
                            break;
                            
                        case 'L':
                            flags |= CardTypeFlags.LuhnCheck;
                            break;

                        default:
                            throw new Exception("Unknown flag character '" + c + "'");
                    }
                }

                ctd.Flags = flags;
                return ctd;
            }
            
            /// <summary>
            /// Fields are split on commas and trimmed. The first three are then length-checked: a
            /// 6-character BIN start, a 6-character BIN end and a 3-character service code. A line
            /// with too few fields throws IndexOutOfRangeException, which ProcessIniEntry reports.
            /// Example: 400000,499999,101,X,L,S gives type X, flag LuhnCheck and ChipMode NonChip.
            /// </summary>
            private BinMapEntry ParseBinMapEntry(string line)
            {
                string[] parts = line.Split(',');
                for (int i = 0; i < parts.Length; i++)
                {
                    parts[i] = parts[i].Trim();
                }

                if (parts[0].Length != 6)
                {
                    throw new Exception("Bin start should be length 6, but got " + parts[0].Length);
                }

                if (parts[1].Length != 6)
                {
                    throw new Exception("Bin end should be length 6, but got " + parts[1].Length);
                }

                if (parts[2].Length != 3)
                {
                    throw new Exception("SRC mask should be length 3, but got " + parts[2].Length);
                }

                BinMapEntry bme = new BinMapEntry();
                bme.BinStart = parts[0];
                bme.BinEnd = parts[1];
                bme.ServiceCode = parts[2];

                CardTypeDefinition ctd;
                int part4;
                string typeCode = parts[3];
                // A type field longer than one character names a card type defined in
                // cfg.CardTypes, and the chip letter then sits in field 4. A one-letter type
                // carries its flags in field 4 and the chip letter in field 5. Example:
                // 400000,499999,101,Debit,C looks up Debit and reads C.
                if (typeCode.Length > 1)
                {
                    // It's a label; look it up
                    ctd = LookupCardType(typeCode);
                    part4 = 4;
                }
                else
                {
                    ctd = ParseCardTypeDefinition(parts[3], parts[4]);
                    part4 = 5;
                }
                bme.CardType = ctd;

                // The chip letter is matched case-sensitively against S, C and U, the same letters
                // WriteConfig emits.
                switch (parts[part4])
                {
                    case "S":
                        bme.ChipMode = ChipMode.NonChip;
                        break;
                        
                    case "C":
                        bme.ChipMode = ChipMode.ChipCard;
                        break;

                    case "U":
                        bme.ChipMode = ChipMode.UnsupportedChipCard;
                        break;
                        
                    default:
                        throw new Exception("Unknown ChipMode code: '" + parts[part4] + "'");
                }

                return bme;
            }

            private List<BinMapEntry> bme_list;

            /// <summary>
            /// Entries collect in bme_list between the section start and end. The table is assigned
            /// to cfg.BinMap only at SectionEnd, replacing any earlier table. A line that fails to
            /// parse is left out, and the remaining lines are kept.
            /// </summary>
            private void ProcessBinMap(IniFileEntry entry)
            {
                switch (entry.EntryType)
                {
                    case IniEntryType.SectionStart:
                        bme_list = new List<BinMapEntry>();
                        break;
                        
                    case IniEntryType.SectionEnd:
                        // This creates a timeline issue!
                        BinMapTable bmt = new BinMapTable();
                        bmt.Entries = bme_list.ToArray();
                        cfg.BinMap = bmt;
                        break;
                        
                    case IniEntryType.Entry:
                        bme_list.Add(ParseBinMapEntry(entry.Value));
                        break;

                    // Default: ignore
                }
            }

            /// <summary>
            /// A CardTypes line has the form Name=Code,Flags, and the key becomes TypeName.
            /// Example: Debit=X,IL gives TypeName Debit, code X and flags Interac | LuhnCheck. A
            /// value with no comma throws IndexOutOfRangeException.
            /// </summary>
            private static CardTypeDefinition ParseCardTypeEntry(IniFileEntry entry)
            {
                string[] parts = entry.Value.Split(',');
                for (int i = 0; i < parts.Length; i++)
                {
                    parts[i] = parts[i].Trim();
                }
                
                CardTypeDefinition ctd = ParseCardTypeDefinition(parts[0], parts[1]);
                ctd.TypeName = entry.Key;
                return ctd;
            }

            /// <summary>
            /// The section start empties cfg.CardTypes, so a later CardTypes section discards
            /// earlier definitions. Names used in BinMap entries must be defined in a CardTypes
            /// section that comes earlier in the file.
            /// </summary>
            private void ProcessCardTypes(IniFileEntry entry)
            {
                switch (entry.EntryType)
                {
                    case IniEntryType.SectionStart:
                        // This is a timeline issue
                        cfg.CardTypes.Clear();
                        break;

                    case IniEntryType.Entry:
                        CardTypeDefinition ctd = ParseCardTypeEntry(entry);
                        cfg.CardTypes.Add(ctd.TypeName, ctd);
                        break;
                    
                    // Default: ignore
                }
            }

            /// <summary>
            /// A value shorter than two characters, or one that does not start with a double quote,
            /// is returned unchanged. A quoted value loses its quotes and has each bracket escape
            /// decoded: [[ gives '[', [Name] gives the control character RbaUtil.GetControlChar
            /// returns for Name, and [U+XXXX] gives that hex code. Example: "a[U+0022]b" becomes
            /// a"b.
            /// </summary>
            private static string UnescapeString(string s)
            {
                if (s.Length < 2)
                {
                    return s;
                }

                if (s[0] != '"')
                {
                    return s;
                }

                if (s[s.Length - 1] != '"')
                {
                    throw new ApplicationException("Unclosed '\"'");
                }

                s = s.Substring(1, s.Length - 2);

                StringBuilder sb = new StringBuilder(s.Length);
                for (int i = 0; i < s.Length; i++)
                {
                    char ch = s[i];

                    if (ch == '[')
                    {
                        i++;
                        
                        if (i >= s.Length)
                        {
                            throw new ApplicationException("Unexpected trailing '['");
                        }

                        ch = s[i];

                        if (ch == '[')
                        {
                            sb.Append('[');
                            continue;
                        }

                        int startOfControlWord = i;
                        
                        // i is moved onto the closing ']', so the loop's i++ resumes just after
                        // the escape.
                        i = s.IndexOf(']', i);
                        if (i < 0)
                        {
                            throw new ApplicationException("Unclosed '['");
                        }

                        string controlWord = s.Substring(startOfControlWord, (i - startOfControlWord));
                        int ctlChar = RbaUtil.GetControlChar(controlWord);

                        // A non-negative result from GetControlChar means a known control name;
                        // otherwise only a U or u escape is accepted.
                        if (ctlChar >= 0)
                        {
                            sb.Append((char)ctlChar);
                        }
                        else if (ch == 'U' || ch == 'u')
                        {
                            // Substring(2) drops the U and the character after it, so [U+0041]
                            // parses 0041 as hex, which gives 'A'.
                            ctlChar = Int32.Parse(controlWord.Substring(2), NumberStyles.HexNumber);
                            sb.Append((char)ctlChar);
                        }
                        else
                        {
                            throw new ApplicationException("Don't know what to do with [" + controlWord + "]");
                        }
                    }
                    else
                    {
                        sb.Append(ch);
                    }
                }

                return sb.ToString();
            }

            /// <summary>
            /// The line must have exactly three colon-separated fields, text:index:mac, and the MAC
            /// must be 8 characters. The index is parsed as a decimal integer, so 05 becomes 5, and
            /// the text is unescaped. Example: "Insert card":05:0123ABCD.
            /// </summary>
            private static CpxRegisteredPrompt ParseRegisteredPrompt(string line)
            {
                string[] fields = line.Split(':');
                if (fields.Length != 3)
                {
                    throw new Exception(String.Format("Registered prompt definition should be 3 colon-separated fields (text:index:mac), but got {0}", fields.Length));
                }

                if(fields[2].Length!=8)
                {
                    throw new Exception("MAC field should be 8 characters long!");
                }

                int promptIndex = Int32.Parse(fields[1]);
                return new CpxRegisteredPrompt(UnescapeString(fields[0]), promptIndex, fields[2]);
            }

            /// <summary>
            /// Prompts collect between the section start and end and are published to
            /// cfg.SecurePrompts only at SectionEnd, replacing any earlier array.
            /// </summary>
            private void ProcessSecurePrompts(IniFileEntry entry)
            {
                switch (entry.EntryType)
                {
                    case IniEntryType.SectionStart:
                        prompts = new List<CpxRegisteredPrompt>();
                        break;

                    case IniEntryType.SectionEnd:
                        cfg.SecurePrompts = prompts.ToArray();
                        break;

                    case IniEntryType.Entry:
                        prompts.Add(ParseRegisteredPrompt(entry.Value));
                        break;

                    // Default: ignore
                }
            }

            /// <summary>
            /// prompts and commands are per-section buffers. Each is created at its SectionStart,
            /// appended to for each entry and turned into an array at SectionEnd.
            /// </summary>
            private List<CpxRegisteredPrompt> prompts;

            private List<CpxScriptCommand> commands;

            /// <summary>
            /// A line matching TimedScriptCommandRegex takes its Duration from group 1. The command
            /// then starts after the whole match (Index + Length), so any separator the match
            /// consumed is not part of the command. A line with no match has Duration 0 and is used
            /// whole, as WriteScript writes untimed commands.
            /// </summary>
            private static CpxScriptCommand ParseScriptCommand(string line)
            {
                CpxScriptCommand cmd = new CpxScriptCommand();

                // Do we have a timeout?
                Match m = TimedScriptCommandRegex.Match(line);
                int cmdStart;
                if (m.Success)
                {
                    cmd.Duration = Int32.Parse(m.Groups[1].Value);
                    cmdStart = m.Groups[0].Index + m.Groups[0].Length;
                }
                else
                {
                    cmd.Duration = 0;
                    cmdStart = 0;
                }

                cmd.Command = UnescapeString(line.Substring(cmdStart));
                return cmd;
            }

            /// <summary>
            /// At SectionEnd the collected commands become a CpxEngineScript stored in cfg.Scripts
            /// under its name, replacing any script of the same name. Scripts named Init or Idle,
            /// matched case-insensitively, also set cfg.Init.InitScript or cfg.Idle.IdleScript.
            /// </summary>
            private void ProcessScriptDefinition(IniFileEntry entry)
            {
                switch (entry.EntryType)
                {
                    case IniEntryType.SectionStart:
                        commands = new List<CpxScriptCommand>();
                        break;
                    
                    case IniEntryType.Entry:
                        commands.Add(ParseScriptCommand(entry.Value));
                        break;

                    case IniEntryType.SectionEnd:
                        CpxEngineScript script = new CpxEngineScript(entry.SectionName, null, commands.ToArray());
                        cfg.Scripts[script.ScriptName] = script;

                        switch (script.ScriptName.ToLowerInvariant())
                        {
                            case "init":
                                cfg.Init.InitScript = script.Commands;
                                break;

                            case "idle":
                                cfg.Idle.IdleScript = script.Commands;
                                break;
                        }
                        break;

                        // Default: ignore
                }
            }

            /// <summary>
            /// Only Enabled is parsed, as a bool; the other EMV values are stored as the raw
            /// strings.
            /// </summary>
            private void ProcessEmvEntry(IniFileEntry entry)
            {
                if (entry.EntryType != IniEntryType.Entry)
                    return;

                string value = entry.Value;
                EMVProperties emv = cfg.B2ConfigObject.EMV;

                switch (entry.Key.ToLowerInvariant())
                {
                    case "enabled":
                        emv.EnableEMV = ParseBool(value);
                        break;

                    case "terminalcapabilities":
                        emv.TerminalCapabilities = value;
                        break;

                    case "additionalterminalcapabilities":
                        emv.AdditionalTerminalCapabilities = value;
                        break;

                    case "countrycode":
                        emv.CountryCode = value;
                        break;

                    case "currencycode":
                        emv.CurrencyCode = value;
                        break;

                    case "terminaltype":
                        emv.TerminalType = value;
                        break;
                }
            }

            /// <summary>
            /// Set by the most recent RID section start; Name entries in a RID section write into
            /// it.
            /// </summary>
            private RIDProperties currentRid;

            private AIDPropertiesEx currentAid;

            /// <summary>
            /// The section start upper-cases the RID, so rids differing only in case count as
            /// duplicates, and a repeat throws. A new RID starts with an empty AIDList and is
            /// registered both in ridCache and in the configuration's RIDList. The only key read
            /// inside the section is Name.
            /// </summary>
            private void ProcessRidEntry(IniFileEntry entry)
            {
                switch (entry.EntryType)
                {
                    case IniEntryType.SectionStart:
                        string rid = entry.SectionName.ToUpperInvariant();
                        if (ridCache.ContainsKey(rid))
                            throw new Exception("There is already a definition for RID " + rid);

                        currentRid = new RIDProperties();
                        currentRid.RID = rid;
                        currentRid.AIDList = new List<AIDProperties>();

                        ridCache[rid] = currentRid;

                        cfg.B2ConfigObject.RIDList.Add(currentRid);
                        break;

                    case IniEntryType.Entry:
                        switch (entry.Key.ToLowerInvariant())
                        {
                            case "name":
                                currentRid.Name = entry.Value;
                                break;
                        }
                        break;
                }
            }

            /// <summary>
            /// Fails with an Unknown CardType error when name was not defined in a CardTypes
            /// section parsed earlier.
            /// </summary>
            private CardTypeDefinition LookupCardType(string name)
            {
                CardTypeDefinition ctd;
                if (!cfg.CardTypes.TryGetValue(name, out ctd))
                {
                    throw new Exception("Unknown CardType: " + name);
                }
                return ctd;
            }
        }
        
        #endregion
    }
}
