/*
 * Drives a CPX PIN pad as an MSR device through short text scripts and builds a hard-coded default
 * configuration for it. GetDefaultConfiguration assembles init, idle, read and completion scripts,
 * secure prompts, a BIN map and an EMV/contactless ConfigObject, unless a process-wide custom
 * configuration has been set. ExecuteScriptCommand runs one script command. It takes the text
 * before the first '.' and passes the command either to a device helper (DISP, SC, READ, EMV,
 * REGPROMPTS) or sends it to the device as it is. Placeholders in braces are filled in through
 * GetVariable, which this class provides to ArgvBuilder. Fixed-width display text is produced by
 * PadTo and the 58 and 6I command builders.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MsrLib;
using OperaServiceLibrary.SyroLix;
using MsrLib.Logging;
using static ObviRia.RbaUtil;
using ZalroNo;
using static ZalroNo.Message;

namespace ObviRia
{
    internal partial class CpxMsrDevice : MsrDeviceDriverBase, IArgvBuilderVariableProvider
    {
        #region Translations

        /// <summary>
        /// Turns a transaction language into a two-letter code. Only English ("en") and French
        /// ("fr") are handled; any other value throws, so callers must not pass anything else.
        /// </summary>
        private static string GetLanguageCode(TxnObject.Language lang)
        {
            switch (lang)
            {
                case TxnObject.Language.English: return "en";
                case TxnObject.Language.French: return "fr";

                default: throw new Exception("No translation for " + lang);
            }
        }

        #endregion


        /// <summary>
        /// Reply matchers passed to SendMessageWaitReply. Each one checks only the ASCII prefix,
        /// here "56.", so any reply with that prefix is accepted whatever its payload.
        /// </summary>
        private static bool Is56Response(byte[] msg)
        {
            return StartsWith(msg, "56.");
        }

        private static bool Is61Response(byte[] msg)
        {
            return StartsWith(msg, "61.");
        }

        private static bool Is60Response(byte[] msg)
        {
            return StartsWith(msg, "60.");
        }

        private static bool Is40Response(byte[] msg)
        {
            return StartsWith(msg, "40.");
        }

        private static bool Is64Response(byte[] msg)
        {
            return StartsWith(msg, "64.");
        }

        private static bool Is66Response(byte[] msg)
        {
            return StartsWith(msg, "66.");
        }

        /// <summary>
        /// Error handling uses the same configuration as the default, so a
        /// CustomDefaultConfiguration set elsewhere also applies here.
        /// </summary>
        public DeviceConfiguration GetErrorConfiguration()
        {
            return GetDefaultConfiguration();
        }


        /// <summary>
        /// Static, so one value is shared by every device instance in the process.
        /// GetDefaultConfiguration returns this very instance when it is non-null.
        /// </summary>
        public static DeviceConfiguration CustomDefaultConfiguration
        {
            get { return _customDefaultConfiguration; }
            set { _customDefaultConfiguration = value; }
        }

        /// <summary>
        /// Process-wide switch backed by a static field; it is only stored here and is not read
        /// anywhere in this code.
        /// </summary>
        public static bool AlwaysUseDefaultConfiguration {
            get { return _alwaysUseDefaultConfiguration; }
            set { _alwaysUseDefaultConfiguration = value; }
        }

        /// <summary>
        /// Fallback prompt list for RegisterSecurePrompts, used only when the active
        /// configuration's SecurePrompts is null. Static and shared by every instance.
        /// </summary>
        public static CpxRegisteredPrompt[] PromptsToRegister {
            get { return _promptsToRegister; }
            set { _promptsToRegister = value; }
        }

        /// <summary>
        /// Returns the custom configuration object itself when one is set, so changes to it show up
        /// in every later call. Otherwise it builds a fresh configuration on each call. This method
        /// is not static because it reads terminal and merchant IDs from _kernel settings.
        /// </summary>
        public DeviceConfiguration GetDefaultConfiguration()
        {
            {
                var cfg = CustomDefaultConfiguration;
                if (cfg != null)
                {
                    return cfg;
                }
            }

            var result = new DeviceConfiguration();

            result.Meta = new MetadataConfiguration
            {
                ConfigVersion = 0,
                Description = "Hardcoded default dev/test configuration",
            };

            // The MAC calculator type and host support type are set as a pair for the same host
            // family.
            result.MacCalculatorType = MacCalculatorType.GlobalEastEmv;
            result.HostSupportType = HostSupporType.GlobalEast;

            result.Init = new InitConfiguration();
            // Runs at device init: it shows "Initializing" on the second display line, loads EMV
            // init data through DoEmvInit ("EMV.INIT"), and then sends a raw 6S command.
            result.Init.InitScript = new CpxScriptCommand[] {
                new CpxScriptCommand(0, "DISP.C\u001C\u001CInitializing\u001C\u001C"),
                new CpxScriptCommand(0, "EMV.INIT"),
                new CpxScriptCommand(0, "6S.AE"),
            };

            // Each entry is a 32-character display text, a slot index and a MAC string that
            // RegisterSecurePrompts sends in a 56 command. English and French prompts alternate by
            // index, and the text length must stay padded as shown.
            result.SecurePrompts = new CpxRegisteredPrompt[] {
                new CpxRegisteredPrompt("TIP AMOUNT                      ", 0, "1A278C31"),
                new CpxRegisteredPrompt("MONTANT POURBOIR                ", 1, "A8AA7476"),
                new CpxRegisteredPrompt("AMOUNT CASH BACK                ", 2, "2B3ED1FA"),
                new CpxRegisteredPrompt("MONTANT A RENDRE                ", 3, "6FAF09A4"),
                new CpxRegisteredPrompt("ENTER TIP % & OK                ", 4, "8D10C4B2"),
                new CpxRegisteredPrompt("ENTR % POURB-OK                 ", 5, "1C2F432D"),
                new CpxRegisteredPrompt("ENTER TIP $ & OK                ", 6, "CCAF472E"),
                new CpxRegisteredPrompt("POURBOIRE $ + OK                ", 7, "A9AAB021"),
                new CpxRegisteredPrompt(" ENTER CASHBACK                 ", 8, "F5058E39"),
                new CpxRegisteredPrompt("INTR RETRAIT ESP                ", 9, "CC07F293"),
                new CpxRegisteredPrompt("ENTER TIP % & OK                ", 10, "8D10C4B2"),
                new CpxRegisteredPrompt("POURBOIRE % + OK                ", 11, "039DF091"),
                new CpxRegisteredPrompt("CARD NO  & OK                   ", 12, "B40A7341"),
                new CpxRegisteredPrompt("NO CARTE & OK                   ", 13, "28DF1B27"),
                new CpxRegisteredPrompt("EXPIRY MMYY & OK                ", 14, "3DFB2E7E"),
                new CpxRegisteredPrompt("EXPIRN MMAA & OK                ", 15, "3934420C"),
            };

            var cardinterac = new CardTypeDefinition
                {
                    TypeName = "Interac",
                    CardTypeCode = "A",
                    Flags = CardTypeFlags.Interac,
                };
            var cardcredit = new CardTypeDefinition
                {
                    TypeName = "Credit",
                    CardTypeCode = "B",
                    Flags = CardTypeFlags.None,
                };

            // Every entry covers the full 000000-999999 range, so the cards are told apart only by
            // the third field together with the chip mode. An 'x' in that field appears to act as
            // a wildcard.
            result.BinMap = new BinMapTable
            {
                Entries = new List<BinMapEntry>()
                {
                    new BinMapEntry("000000", "999999", "120", cardinterac, ChipMode.NonChip),
                    new BinMapEntry("000000", "999999", "220", cardinterac, ChipMode.ChipCard),

                    new BinMapEntry("000000", "999999", "2xx", cardcredit, ChipMode.ChipCard),
                    new BinMapEntry("000000", "999999", "6xx", cardcredit, ChipMode.ChipCard),
                    new BinMapEntry("000000", "999999", "xxx", cardcredit, ChipMode.NonChip),
                    new BinMapEntry("000000", "999999", "xxx", cardcredit, ChipMode.NonChip),
                }.ToArray()
            };

            result.Idle = new IdleConfiguration
            {
                IdleScript = new CpxScriptCommand[] {
                    new CpxScriptCommand(-1, "DISP.C\u001C\u001CHave a\u001Cnice day\u001C"),
                },
            };

            // A single NOP command object is shared as the final step of several read scripts.
            var nopcmd = new CpxScriptCommand("NOP", -1);
            // TryRetryFail mode with RetryLimit 3 decides which of these scripts runs. The Try and
            // RequireInsert scripts both start the smart-card reader with SC.07 before a READ
            // prompt. FailScript cancels the smart-card command (SC.12) and then sends a 6K
            // manual-entry request that carries the registered card-number and expiry prompt
            // texts.
            result.Read = new ReadConfiguration
            {
                Mode = CpxMsrDevice.ReadOperationMode.TryRetryFail,
                RetryLimit = 3,
                TryScript = new CpxScriptCommand[] {
                    new CpxScriptCommand(0, "SC.07"),
                    new CpxScriptCommand(0, "READ.IS"),
                    nopcmd,
                },
                RequireInsertScript = new CpxScriptCommand[] {
                    new CpxScriptCommand(0, "5B.20"),
                    new CpxScriptCommand(0, "SC.07"),
                    new CpxScriptCommand(0, "READ.I"),
                    nopcmd,
                },
                RetryScript = new CpxScriptCommand[] {
                    new CpxScriptCommand(750, "5B.51"),
                    new CpxScriptCommand(0, "READ.S"),
                    nopcmd,
                },
                FailScript = new CpxScriptCommand[] {
                    new CpxScriptCommand(0, "SC.12"),
                    new CpxScriptCommand(500, "5B.20"),
                    new CpxScriptCommand(375, "5B.20"),
                    new CpxScriptCommand(0, "6K.6CARD NO  & OK                   0CEXPIRY MMYY & OK                0E"),
                    nopcmd,
                },
                SuccessScript = new CpxScriptCommand[] {
                    new CpxScriptCommand(-1, "DISP.C\u001C\u001C{PP.PLEASE_WAIT}\u001C\u001C"),
                },
                ClessFallbackScript = new CpxScriptCommand[] {
                    new CpxScriptCommand(0, "EMV.CLOSE_SESSION"),
                    new CpxScriptCommand(0, "59.0"),
                    new CpxScriptCommand(0, "READ.IS"),
                    nopcmd,
                },
                EmvStartScript = new CpxScriptCommand[] {
                    new CpxScriptCommand(0, "EMV.CLOSE_SESSION"),
                    new CpxScriptCommand(0, "59.0"),
                    new CpxScriptCommand(0, "EMV.OPEN_SESSION"),
                    new CpxScriptCommand(-1, "EMV.START"),
                    nopcmd,
                },
            };
            // FallbackScript is the same array as TryScript, not a copy, so changing one changes
            // the other.
            result.Read.FallbackScript = result.Read.TryScript;

            // Completion text uses placeholders: {PP.x} becomes a PIN pad message text, and
            // {appamount}/{remamount} become amounts through GetVariable. Each script ends with
            // ENDTRANS, which calls TerminatePayment.
            result.Completion = new CompletionConfiguration
            {
                ApprovalScript = new CpxScriptCommand[] {
                    new CpxScriptCommand(3000, "DISP.C\u001C\u001C{PP.APPROVED}\u001C\u001C{appamount:C}"),
                    new CpxScriptCommand(0, "ENDTRANS."),
                },
                PartialScript = new CpxScriptCommand[] {
                    new CpxScriptCommand(3000, "DISP.C\u001C{PP.APPROVED}\u001C{appamount:C}\u001CAMOUNT DUE\u001C{remamount:C}"),
                    new CpxScriptCommand(0, "ENDTRANS."),
                },
                DeclineScript = new CpxScriptCommand[] {
                    new CpxScriptCommand(3000, "DISP.C\u001C\u001C{PP.DECLINED}\u001C\u001C"),
                    new CpxScriptCommand(0, "ENDTRANS."),
                },
            };


            // The ConfigObject is later given to PINPadVega by DoEmvInit to build the EMV
            // initialization data sent to the device.
            var cpxconfig = new ConfigObject();
            {
                var cless = cpxconfig.Contactless = new ConfigObject.ContactlessProperties();
                cless.ContactlessSupport = TxnObject.ContactlessSupportType.PINPad;
                cless.TerminalCapabilities = "E02040";
                cless.AddTerminalCapabilities = "6000F0B001";
                cless.Visa.EnableMSD = true;
                cless.MasterCard.EnableMChip = true;
                cless.MasterCard.EnableMStripe = true;
                cless.Amex.EnableExpressPayMSD = true;
            }
            {
                var term = cpxconfig.Terminal = new ConfigObject.TerminalProperties();
                term.MerchantLanguage = TxnObject.Language.English;
                term.CardEntryTimeout = 60000;
                term.PINEntryTimeout = 90000;
                term.StandardEntryTimeout = 45000;
                term.MerchantCatCode = "5735";
                term.EnableDebitCashback = false;
                term.EnableBranchTerminal = false;
                term.EnableDebitCashback = true;
                term.EnableDebitTip = true;
            }
            {
                var host = cpxconfig.Host = new ConfigObject.HostProperties();
                host.Type = "None";
                // If the kernel has no terminalId or merchantId setting, fixed test values are
                // used instead.
                host.TerminalID = (string)_kernel.GetSetting("terminalId") ?? "12345";
                host.MerchantID = (string)_kernel.GetSetting("merchantId") ?? "67890";
            }
            {
                var emv = cpxconfig.EMV = new ConfigObject.EMVProperties();
                emv.EnableEMV = true;
                emv.TerminalCapabilities = "E0B8C8";
                emv.AdditionalTerminalCapabilities = "F000F0F001";
                emv.CountryCode = "124";
                emv.CurrencyCode = "124";
                emv.TerminalType = "22";


                // Each RID holds its own list of AIDs. The Visa credit AID allows fallback and the
                // Interac debit AID does not.
                cpxconfig.RIDList = new List<ConfigObject.RIDProperties>();
                {
                    var visa = new ConfigObject.RIDProperties();
                    visa.RID = "A000000003";
                    visa.Name = "Visa";
                    visa.AIDList = new List<ConfigObject.AIDProperties>();
                    {
                        var aid = new ConfigObject.AIDProperties();
                        aid.AID = "A0000000031010";
                        aid.Name = "Visa Credit";
                        aid.EnablePartialSelection = true;
                        aid.EnableFallback = true;
                        aid.AppVersion = "008C";
                        aid.MaxTargetPercentage = 0;
                        aid.TargetPercentage = 0;
                        aid.Threshold = 0;
                        aid.FloorLimit = 0;
                        aid.TACDefault = "D84000A800";
                        aid.TACDenial = "0010000000";
                        aid.TACOnline = "D84004F800";
                        aid.DefaultTDOL = "9F020695055F2A029A039C019F3704";
                        aid.DefaultDDOL = "9F3704";
                        visa.AIDList.Add(aid);
                    }
                    cpxconfig.RIDList.Add(visa);
                }
                {
                    var inter = new ConfigObject.RIDProperties();
                    inter.RID = "A000000277";
                    inter.Name = "Interac";
                    inter.AIDList = new List<ConfigObject.AIDProperties>();
                    {
                        var aid = new ConfigObject.AIDProperties();
                        aid.AID = "A0000002771010";
                        aid.Name = "Interac Debit";
                        aid.EnablePartialSelection = true;
                        aid.EnableFallback = false;
                        aid.AppVersion = "0001";
                        aid.MaxTargetPercentage = 0;
                        aid.TargetPercentage = 0;
                        aid.Threshold = 0;
                        aid.FloorLimit = 0;
                        aid.TACDefault = "FC50F8A8F0";
                        aid.TACDenial = "1010580000";
                        aid.TACOnline = "FCF8E4B870";
                        aid.DefaultTDOL = "9F020695055F2A029A039C019F3704";
                        aid.DefaultDDOL = "9F3704";
                        inter.AIDList.Add(aid);
                    }
                    cpxconfig.RIDList.Add(inter);
                }
            }
            // CA public keys are parsed from the embedded GP_CAKey_txt text through a
            // StringReader.
            System.IO.StringReader strread = new System.IO.StringReader(GP_CAKey_txt);
            cpxconfig.CAKeys = new List<ConfigObject.CAKey>(ParseCAKeyFile(strread));

            result.B2ConfigObject = cpxconfig;

            return result;
        }

        /// <summary>
        /// Fits a string into exactly `length` characters. 'L' (or any unknown align) pads or cuts
        /// on the right, 'R' pads or cuts on the left, and 'C' splits the difference with the odd
        /// space on the right. Null and empty strings become all spaces.
        /// </summary>
        private static string PadTo(string s, int length, char align)
        {
            if (s == null)
            {
                return new string(' ', length);
            }
            else
            {
                int diff = length - s.Length;
                if (diff == 0)
                {
                    return s;
                }
                else if (diff == length)
                {
                    return new string(' ', length);
                }
                else
                {
                    // spl is the amount of change applied on the left. Example with length 16 and
                    // 'C': "Initializing" (12 chars) gives diff 4 and spl 2, which yields "
                    // Initializing  ". A 20-char string gives diff -4 and spl -2, so 2 characters
                    // are dropped on the left and then 2 on the right.
                    int spl = 0;
                    switch (align)
                    {
                        case 'C': spl = diff / 2; break;
                        case 'R': spl = diff; break;
                    }
                    if (spl != 0)
                    {
                        if (spl < 0)
                        {
                            s = s.Substring(-spl);
                        }
                        else if (spl > 0)
                        {
                            s = new StringBuilder(spl + s.Length).Append(' ', spl).Append(s).ToString();
                        }
                        // After the left-side adjustment, whatever difference is left is handled
                        // on the right, either by padding or by truncating.
                        diff -= spl;
                    }
                    if (diff < 0)
                    {
                        s = s.Substring(0, length);
                    }
                    else if (diff > 0)
                    {
                        s = s.PadRight(length);
                    }
                    return s;
                }
            }
        }

        /// <summary>
        /// Converts
        /// "DISP.&lt;align&gt;&lt;FS&gt;line1&lt;FS&gt;line2&lt;FS&gt;line3&lt;FS&gt;line4" into a
        /// 58.0041 command with four 16-character lines (7 + 64 = 71 chars). The first character of
        /// the leading part sets the default alignment. Missing lines stay as SixteenSpaces, and
        /// parts after the fourth line are ignored.
        /// </summary>
        private static string BuildDispCommand(string dispcmd)
        {
            string cmd = dispcmd.Substring("DISP.".Length);
            string[] parts = cmd.Split(FS_array);
            string firstpart = parts[0];
            char align = 'L';
            if (firstpart.Length > 0)
            {
                align = firstpart[0];
            }

            string[] lines = new string[] { SixteenSpaces, SixteenSpaces, SixteenSpaces, SixteenSpaces };
            for (int i = 1; i < parts.Length && i < lines.Length + 1; ++i)
            {
                string s = parts[i];
                char thisline_align = align;
                // Leading ESC+char pairs override the alignment for this line only: '<' left, '|'
                // centre, '>' right. '=' or any other character is removed without changing it.
                while (s.Length >= 2 && s[0] == '\x1B')
                {
                    char nextchar = s[1];
                    switch (nextchar)
                    {
                        case '<': thisline_align = 'L'; break;
                        case '|': thisline_align = 'C'; break;
                        case '>': thisline_align = 'R'; break;
                        case '=': break;
                    }
                    s = s.Substring(2);
                }

                lines[i - 1] = PadTo(s, 16, thisline_align);
            }

            var sb = new StringBuilder(71);
            sb.Append("58.0041");
            for (int i = 0; i < lines.Length; ++i)
            {
                sb.Append(lines[i]);
            }
            return sb.ToString();
        }


        /// <summary>
        /// Matches the "50." reply to a cancel request. CancelCurrentCommand waits up to 1500 ms
        /// for it and reports false on timeout.
        /// </summary>
        private static bool IsCancelResponse(byte[] x)
        {
            return StartsWith(x, "50.");
        }

        private bool CancelCurrentCommand()
        {
            byte[] reply = SendMessageWaitReply("50.", 1500, IsCancelResponse);
            if (reply == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// A smart-card reply must be at least 6 bytes long, start with "F0." and have 0x07 at
        /// index 5.
        /// </summary>
        private static bool IsSmartCardResponse(byte[] x)
        {
            return x.Length >= 6 && StartsWith(x, "F0.") && x[5] == 0x07;
        }

        /// <summary>
        /// Sends the smart-card F0 message with code 0x12. This is the same code that the "SC.12"
        /// script command sends. Success only means the write worked; no reply is awaited.
        /// </summary>
        private bool CancelSmartCardCommand()
        {
            if (!dev.WriteF0Message(CpxCommManager.F0MessageType.SmartCard, 0, 0x12, null))
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Returns the text before the first '.', or the whole command if there is none. For
        /// example "EMV.INIT" gives "EMV", "ENDTRANS." gives "ENDTRANS" and "NOP" gives "NOP".
        /// </summary>
        private static string GetCommandType(string cmd)
        {
            var iDot = cmd.IndexOf('.');
            if (iDot < 0)
            {
                return cmd;
            }
            else
            {
                return cmd.Substring(0, iDot);
            }
        }

        private bool ExecuteScriptCommand(CpxScriptCommand cmd)
        {
            return ExecuteScriptCommand(null, cmd);
        }

        /// <summary>
        /// Commands that can execute themselves run first and bypass the dispatch. ENDTRANS and
        /// IDLE always report success. Only DISP and unknown (raw) commands go through placeholder
        /// resolution; SC, READ and EMV receive the command text unchanged.
        /// </summary>
        private bool ExecuteScriptCommand(IScriptCommandApi api, CpxScriptCommand cmd)
        {
            if (log.WillLog(MsrLogLevel.Debug1))
            {
                var asd = Encoding.GetBytes(cmd.Command);
                log.LogMessage(MsrLogLevel.Debug1, "Executing script command: {0}", PrintableString.CreatePrintableString(asd, 0, asd.Length, true));
            }
            if (cmd.CanSelfExecute)
            {
                return cmd.SelfExecute(api);
            }
            switch (GetCommandType(cmd.Command))
            {
                case "ENDTRANS":
                    TerminatePayment(null);
                    break;
                case "IDLE":
                    RunIdleScript();
                    break;

                case "DISP":
                    {
                        // Placeholders are resolved before the display command is built, so the
                        // padding and centering apply to the substituted text.
                        string cpxcmd = BuildDispCommand(ResolvePlaceholders(cmd.Command));
                        return SendMessage(cpxcmd);
                    }

                case "SC":
                    return RunScCommand(cmd.Command);
                case "READ":
                    return RunReadCommand(cmd.Command);
                case "REGPROMPTS":
                    return this.RegisterSecurePrompts();
                case "EMV":
                    return RunEmvCommand(cmd.Command);
                case "EMVCMD":
                    return RunEmvSubcommand(api, cmd);

                default:
                    {
                        // Any command type not listed, such as "5B.20" or "6S.AE", is sent to the
                        // device as-is once its placeholders are filled in.
                        string cpxcmd = ResolvePlaceholders(cmd.Command);
                        return SendMessage(cpxcmd);
                    }
            }
            return true;
        }
        /// <summary>
        /// Sends one 56 command per prompt, in array order, each time waiting up to 3000 ms for a
        /// "56." reply. The configured prompts take precedence over the static PromptsToRegister.
        /// No prompts at all counts as success.
        /// </summary>
        private bool RegisterSecurePrompts()
        {
            var prompts = _configuration.SecurePrompts;
            if (prompts == null)
            {
                prompts = PromptsToRegister;
            }
            if (prompts == null || prompts.Length == 0)
            {
                return true;
            }
            log.LogMessage(MsrLogLevel.Verbose, "Registering {0} secure prompts", prompts.Length);
            foreach (var prompt in prompts)
            {
                log.LogMessage(MsrLogLevel.Verbose, "Registering secure prompt #{0}: '{1}' ({2})", prompt.Index, prompt.Text, prompt.Mac);
                // The index is written as two uppercase hex digits, so for example index 10
                // becomes "0A". The text and MAC follow with no separators.
                string cmd = string.Format("56.{0:X2}{1}{2}", prompt.Index, prompt.Text, prompt.Mac);

                var respData = this.SendMessageWaitReply(cmd, 3000, Is56Response);
                if (respData == null)
                {
                    log.LogMessage(MsrLogLevel.Error, "Failed to send 56.x command!");
                    return false;
                }
                // Byte 3 is the first character after "56." and holds the status. '0' is success,
                // '2' is logged and the loop goes on to the next prompt, and any other value stops
                // registration with false.
                char respCode = (char)respData[3];
                if (respCode == '2')
                {
                    log.LogMessage(MsrLogLevel.Warning, "56.x command failed with status 2 (MAC mismatch); forging on anyway...");
                }
                else if (respCode != '0')
                {
                    log.LogMessage(MsrLogLevel.Error, "56.x command failed with status {0}", respCode);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Dispatches on the text after "READ.". INIT starts TryScript in the background and
        /// returns true at once without waiting for the script to finish.
        /// </summary>
        private bool RunReadCommand(string cmd_str)
        {
            cmd_str = cmd_str.Substring("READ.".Length);
            switch (cmd_str)
            {
                case "INIT":
                    RunBackgroundScript("TryScript", _configuration.Read.TryScript);
                    return true;
                case "S":
                    return RunReadS();
                case "IST":
                    return RunReadIst();
                case "IS":
                    return RunReadIs();
                case "I":
                    return RunReadI();
                default:
                    log.LogMessage(MsrLogLevel.Error, "Script contains invalid READ subcommand: {0}", cmd_str);
                    return false;
            }
        }

        /// <summary>
        /// Gives the PURCHASE text for Unspecified or Purchase mode and the RETURN text for Return
        /// mode. Other modes get an empty string, which later pads to a blank line.
        /// </summary>
        private string GetCpxTransactionDesc()
        {
            switch (_paymentMode)
            {
                case MsrLib.PaymentMode.Unspecified:
                case MsrLib.PaymentMode.Purchase:
                    return GetCpxText(PINPadMessageID.PURCHASE);
                case MsrLib.PaymentMode.Return:
                    return GetCpxText(PINPadMessageID.RETURN);
                default:
                    return "";
            }
        }

        /// <summary>
        /// In E2EE mode this sends a 6I prompt made of four centred lines. Otherwise it first sends
        /// the MSR F0 message with code 3, and only if that write succeeds does it send a 58 mode
        /// 01 display. The amount is formatted with "C" using the current culture.
        /// </summary>
        private bool RunReadIs(PINPadMessageID insertPrompt = PINPadMessageID.INSERT_OR)
        {
            if (_e2eeMode)
            {
                return Run6ICommand(false, new string[] {
                        GetCpxTransactionDesc(), this._origPaymentAmount.ToString("C"),
                        GetCpxText(insertPrompt), GetCpxText(PINPadMessageID.SWIPE_CARD)
                    });
            }
            else
            {
                if (!dev.WriteF0Message(CpxCommManager.F0MessageType.Msr, 0, 3, null))
                {
                    return false;
                }
                var msg = BuildCpx58Mode01(
                    GetCpxTransactionDesc(), this._origPaymentAmount.ToString("C"),
                    GetCpxText(insertPrompt), GetCpxText(PINPadMessageID.SWIPE_CARD),
                    true);

                return dev.WriteMessage(msg);
            }
        }

        /// <summary>
        /// As READ.IS, with a prompt that offers the tap too.
        /// </summary>
        private bool RunReadIst()
        {
            return RunReadIs(PINPadMessageID.INSERT_TAP_OR);
        }

        /// <summary>
        /// Shows the use-chip / insert-card prompt and returns true only when Cpx58Mode0 returns
        /// CpxInputType.None.
        /// </summary>
        private bool RunReadI()
        {
            return (Cpx58Mode0(GetCpxText(PINPadMessageID.USE_CHIP), CpxBlankLine, GetCpxText(PINPadMessageID.INSERT_CARD), CpxBlankLine) == CpxMsrDevice.CpxInputType.None);
        }

        /// <summary>
        /// Same flow as RunReadIs, but the prompt offers only the swipe and the fourth line is
        /// blank.
        /// </summary>
        private bool RunReadS()
        {
            if (_e2eeMode)
            {
                return this.Run6ICommand(false, new string[] {
                    GetCpxTransactionDesc(), this._origPaymentAmount.ToString("C"),
                    GetCpxText(PINPadMessageID.SWIPE_CARD), CpxBlankLine
                });
            }
            else
            {
                if (!dev.WriteF0Message(CpxCommManager.F0MessageType.Msr, 0, 3, null))
                {
                    return false;
                }
                var msg = BuildCpx58Mode01(
                    GetCpxTransactionDesc(), this._origPaymentAmount.ToString("C"),
                    GetCpxText(PINPadMessageID.SWIPE_CARD), CpxBlankLine, true);

                return dev.WriteMessage(msg);
            }
        }

        /// <summary>
        /// Builds "6I.3001" followed by a two-character mode field: "15" in cycle mode, or
        /// otherwise the line count as a digit followed by '1' (four lines give "41"). Each line is
        /// centred to 16 characters and followed by an FS (0x1C), and the final separator is then
        /// removed.
        /// </summary>
        private bool Run6ICommand(bool cycleMode, string[] lines)
        {
            var cmd = new StringBuilder(9 + lines.Length * 17)
                .Append("6I.3001");
            if (cycleMode)
            {
                cmd.Append("15");
            }
            else
            {
                cmd.Append((char)(0x30 + lines.Length)).Append((char)(0x30 + 1));
            }
            foreach (var line in lines)
            {
                cmd.Append(PadTo(line, 16, 'C')).Append('\x1C');
            }
            cmd.Length -= 1;
            return SendMessage(cmd.ToString());
        }

        /// <summary>
        /// The init data is built from B2ConfigObject and the serial number before the session
        /// opens. The session is closed even when EMV_INIT fails. A close failure returns false
        /// even if the init succeeded.
        /// </summary>
        private bool DoEmvInit()
        {
            var builder = new PINPadVega(_configuration.B2ConfigObject);
            var cfg = builder.BuildInitilizationData(null, GetDeviceSerialNumber());
            if (!OpenEmvSession())
            {
                log.LogMessage(MsrLogLevel.Error, "Unable to open EMV session");
                return false;
            }
            CpxEmvCommandStatus status;
            var success = dev.EmvInit(cfg, cfg.Length, out status);
            if (!success)
            {
                log.LogMessage(MsrLogLevel.Error, "EMV_INIT failed: {0}", status);
            }
            if (!CloseEmvSession())
            {
                log.LogMessage(MsrLogLevel.Error, "Unable to close EMV session");
                return false;
            }
            return success;
        }

        /// <summary>
        /// Splits the text after "EMV." on FS_array. The first field selects the operation, and
        /// STOP_TRANSACTION reads its reason from the second field.
        /// </summary>
        private bool RunEmvCommand(string cmd_str)
        {
            cmd_str = cmd_str.Substring("EMV.".Length);
            var cmdparts = cmd_str.Split(FS_array);
            switch (cmdparts[0])
            {
                case "INIT":
                    return this.DoEmvInit();
                case "OPEN_SESSION":
                    return OpenEmvSession();
                case "CLOSE_SESSION":
                    return CloseEmvSession();
                case "START":
                    return this.StartEmv();
                case "START_CONTACTLESS":
                    return this.StartEmvContactless();
                case "STOP_TRANSACTION":
                    return this.StopEmvTransaction(cmdparts);

                default:
                    log.LogMessage(MsrLogLevel.Error, "Script contains invalid smart card subcommand: {0}", cmd_str);
                    return false;
            }
        }

        private bool StopEmvTransaction(string[] args)
        {
            // The reason is parsed as hex and then cut to its low byte. For example "0A" gives 10.
            VegaEmvReason reason = (VegaEmvReason)(byte)int.Parse(args[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture);

            CpxEmvCommandStatus status;
            bool success = dev.SendEmvAsyncCommand(VegaEmvService.EMV_STOP_TRANSACTION, reason, null, out status);
            if (!success)
            {
                log.LogMessage(MsrLogLevel.Error, "Error sending EMV_STOP_TRANSACTION request: {0}", status);
            }
            // Waits up to 3500 ms for the EMV-closed signal. The return value reflects only
            // whether the stop request was sent, not whether the signal arrived.
            _emvClosedSignal.WaitOne(3500, false);
            return success;
        }

        /// <summary>
        /// Sets _didEmvStart before sending and advances the stored EMV sequence counter on every
        /// call, including calls whose send fails. The payload is a 0xFF byte followed by
        /// TLV-encoded elements. The transaction type element is left out when
        /// GetEmvTransactionType returns NONE.
        /// </summary>
        private bool StartEmv()
        {
            _didEmvStart = true;
            int seq = ++_termData.EmvSequenceCounter;
            var elems = new List<ChipDataElement>();
            elems.Add(new ChipDataElement(40761, pos_entrymode_emv));
            var txnType = GetEmvTransactionType();
            if (txnType != PINPadVega.EmvTransactionType.EMV_TRANSACTION_NONE)
            {
                elems.Add(new ChipDataElement(65284, new byte[] { (byte)(int)txnType }));
            }
            elems.Add(ChipDataElement.CreateBcd(40769, seq, 8));
            var ms = new MemoryStream();
            ms.WriteByte(0xFF);
            CpxTlvParser.EncodeTlvDataTo(ms, elems);
            var bytes = ms.ToArray();
            return SendEmvAsyncReply(VegaEmvService.EMV_START, (VegaEmvReason)0xFF, bytes, true);
        }

        /// <summary>
        /// Maps Unspecified and Purchase to EMV_PURCHASE and Return to EMV_REFUND. Any other mode
        /// gives NONE, which callers treat as "omit the element".
        /// </summary>
        private PINPadVega.EmvTransactionType GetEmvTransactionType()
        {
            switch (_paymentMode)
            {
                case MsrLib.PaymentMode.Unspecified:
                case PaymentMode.Purchase:
                    return PINPadVega.EmvTransactionType.EMV_PURCHASE;

                case PaymentMode.Return:
                    return PINPadVega.EmvTransactionType.EMV_REFUND;

                default:
                    return PINPadVega.EmvTransactionType.EMV_TRANSACTION_NONE;
            }
        }

        /// <summary>
        /// Sends the contactless start TLV and waits for the reply. _didClessStart is set only when
        /// the reply reason is EMV_OK; a missing reply or any other reason returns false.
        /// </summary>
        private bool StartEmvContactless()
        {
            var elems = new List<ChipDataElement>();
            bool did_smart_insert = false;

            var txntype = GetEmvTransactionType();
            if (txntype != PINPadVega.EmvTransactionType.EMV_TRANSACTION_NONE)
            {
                elems.Add(new ChipDataElement(65284, new byte[] { (byte)(int)txntype }));
            }
            {
                // The amount is converted to minor units and truncated by the int cast, so 12.34
                // becomes 1234 and 12.345 also becomes 1234. It is then encoded with
                // NetworkBitConverter.
                int amt = (int)(this._origPaymentAmount * 100);
                elems.Add(new ChipDataElement(129, NetworkBitConverter.GetBytes(amt)));
            }

            {
                int amt = 0;
                elems.Add(new ChipDataElement(40708, NetworkBitConverter.GetBytes(amt)));
            }

            // did_smart_insert is never changed above, so this element is always sent as 0x00.
            elems.Add(new ChipDataElement(40794, new byte[] { did_smart_insert ? (byte)0x01 : (byte)0x00 })); //0=no 1=yes

            var data2 = CpxTlvParser.EncodeTlvData(elems);
            CpxEmvCommandStatus status;
            var msg = dev.SendEmvAsyncCommandAndWait(VegaEmvService.EMV_START_CONTACTLESS, (VegaEmvReason)0xFF, data2, out status);
            if (msg == null)
            {
                log.LogMessage(MsrLogLevel.Error, "Error sending EMV_START_CONTACTLESS: Status = {0}", status);
                return false;
            }

            if (msg.Reason != VegaEmvReason.EMV_OK)
            {
                log.LogMessage(MsrLogLevel.Error, "EMV_START_CONTACTLESS error: Reason = {0}", msg.Reason);
                return false;
            }
            _didClessStart = true;
            return true;
        }

        /// <summary>
        /// The listed subcommands are parsed as hex codes for the smart-card F0 message; for
        /// example "0B" becomes code 11. "12" is sent as a cancel. Anything else is logged and
        /// fails the script step.
        /// </summary>
        private bool RunScCommand(string cmd_str)
        {
            cmd_str = cmd_str.Substring("SC.".Length);
            switch (cmd_str)
            {
                case "04":
                case "05":
                case "07":
                case "0B":
                case "0C":
                    return dev.WriteF0Message(CpxCommManager.F0MessageType.SmartCard, 0, byte.Parse(cmd_str, System.Globalization.NumberStyles.HexNumber), null);
                case "12":
                    return CancelSmartCardCommand();
                default:
                    log.LogMessage(MsrLogLevel.Error, "Script contains invalid smart card subcommand: {0}", cmd_str);
                    return false;
            }
        }

        /// <summary>
        /// Fills in {name} and {name:format} placeholders through ArgvBuilder, which calls back
        /// into GetVariable on this instance for each name.
        /// </summary>
        private string ResolvePlaceholders(string s)
        {
            return ArgvBuilder.FormatArgument(s, this);
        }

        //Expose currently-available variables
        public object GetVariable(ArgvBuilder.VarType varType, string name)
        {
            // TRANSDESC and TMPR both return the transaction description text.
            if (name == "TRANSDESC")
            {
                return GetCpxTransactionDesc();
            }
            // Names starting with "PP." look up a PIN pad message by the rest of the name. For
            // example "PP.APPROVED" looks up "APPROVED".
            if (name.StartsWith("PP."))
            {
                return GetCpxText(name.Substring(3));
            }
            if (name == "amount")
            {
                return _origPaymentAmount;
            }
            if (name == "appamount")
            {
                return _approvedAmount;
            }
            if (name == "remamount")
            {
                // This is the amount still due after the approved amount minus cashback and tip,
                // with a missing cashback or tip counted as zero. For example: due 100, approved
                // 60, tip 5, no cashback gives 100 - (60 - 0 - 5) = 45.
                return _origAmountDue - (_approvedAmount - _cashbackAmount.GetValueOrDefault() - _tipAmount.GetValueOrDefault());
            }
            if (name == "TMPR")
            {
                return GetCpxTransactionDesc();
            }
            // Any other name is resolved through the configuration, with the name itself passed as
            // the last argument.
            return _configuration.ResolveString(0, name, name);
        }
    }
}
