/*
 * Decodes a Telium SRED card record from a StringScanner into a TeliumSredData result and copies
 * the card fields into the caller's event-fields object. Both overloads read one fixed-order
 * layout: the first six and last four PAN digits, a two-digit length, a mod-10 flag, the expiry,
 * the service code, a character later used as the second half of the language code, an optional
 * length-prefixed name, and then an encryption flag. That flag selects either clear track data or
 * a 'B'-type encrypted block. The overloads differ in their event-fields type, in which KSN
 * property they set, and in whether the result keeps the IC card data.
 */
using System;
using MsrLib;

namespace ObviRia
{
    static class TeliumUtil
    {
        
        /// <summary>
        /// This is the function that corresponds to MagTekDevice::clearAndParseSredData
        /// </summary>
        [Obsolete("Use the overload that takes MsrEventFields instead")]
        public static TeliumSredData ParseTeliumSredData(StringScanner ss, MsrInputEventFields evtFields, bool manualEntry)
        {
            // Fields are read strictly in stream order, so moving or skipping any read shifts
            // every later field.
            TeliumSredData tsd = new TeliumSredData();

            tsd.manual = manualEntry;
            string first6 = ss.ReadString(6);
            string last4 = ss.ReadString(4);

            // Number of digits to hide from first6 and last4
            string ccpanhidelenstr = ss.ReadString(2);

            // Int32.Parse throws on a non-numeric field, so a malformed length ends in an
            // exception rather than an errorMessage.
            int ccpanhidelen = Int32.Parse(ccpanhidelenstr);

            // The result keeps the untrimmed six and four digits. Only the local copies are
            // shortened below, for the masked outputs.
            tsd.first6 = first6;
            tsd.last4 = last4;

            // Example: a value of 16 gives 6 hidden middle digits, so the masked PAN is 6 + 6 + 4
            // = 16 characters.
            int ccnumhidelen = ccpanhidelen - 10;

            if (ccnumhidelen < 0)
            {
                ccnumhidelen = 0;

                // Handles manually entered credit card numbers that are shorter than 10 digits.
                if (ccpanhidelen < 6)
                {
                    // Example: a value of 4 keeps the first four digits and drops the trailing
                    // digits entirely, giving a 4-character masked PAN.
                    first6 = first6.Substring(0, ccpanhidelen);
                    last4 = "";
                }
                else
                {
                    // Example: a value of 8 gives 2, so only the last two of the four trailing
                    // digits are kept and the masked PAN is 6 + 0 + 2 = 8 characters.
                    int ccnumshowlen = ccpanhidelen - 6;
                    last4 = last4.Substring(4 - ccnumshowlen);
                }
            }

            char mod10 = ss.ReadChar();
            tsd.mod10ok = (mod10 == '1');
            string expdate = ss.ReadString(4);
            string serviceCode = ss.ReadString(3);
            tsd.serviceCode = serviceCode;

            // The language code needs to come after the name.
            char cryptflag = ss.ReadChar();

            // Manual-entry records carry no name field. Nothing is read here, so Track1Masked is
            // never set for them.
            int nameLen;
            string ccname;
            if (manualEntry)
            {
                nameLen = 0;
                ccname = String.Empty;
            }
            else
            {
                string namelenstr = ss.ReadString(2);
                nameLen = Int32.Parse(namelenstr);
                ccname = ss.ReadString(nameLen);
            }
            tsd.nameOnCard = ccname;

            //Encrypted flag dictates what should follow it.
            char encryptFlag = ss.ReadChar();

            // Authorize is filled in only when the caller left the event type at its default. It
            // is set before the flag check, so unsupported records change it too.
            if (evtFields.EventType == default(OldMsrEventType))
            {
                evtFields.EventType = OldMsrEventType.Authorize;
            }

            // A clear record ends with two length-prefixed tracks and then the language character.
            // A zero length leaves that track unset on both objects.
            if (encryptFlag == '0')
            {
                tsd.cryptflag = false;

                // Clear text tacked onto end of SRED data.
                string tr1len = ss.ReadString(2);
                int nTr1Len = Int32.Parse(tr1len);
                SecretString cleartrack1 = null;
                if (nTr1Len > 0)
                {
                    cleartrack1 = ss.ReadSecretString(nTr1Len);
                    tsd.clearTrack1 = cleartrack1;
                    evtFields.Track1 = cleartrack1;
                }

                string tr2len = ss.ReadString(2);
                int nTr2Len = Int32.Parse(tr2len);
                SecretString cleartrack2 = null;
                if (nTr2Len > 0)
                {
                    cleartrack2 = ss.ReadSecretString(nTr2Len);
                    tsd.clearTrack2 = cleartrack2;
                    evtFields.Track2 = cleartrack2;
                }

                // Language code is read last in a clear card.
                char langchar = ss.ReadChar();
                // The language code is the character just read, followed by the one read before
                // the name.
                tsd.languageCode = new String(new char[] { langchar, cryptflag });

                tsd.Success = true;
                return tsd;
            }
            else if (encryptFlag == '1')
            {
                tsd.cryptflag = true;

                // One '0' per hidden middle digit. This is empty when the computed count was
                // clamped to zero.
                string maskstr = new String('0', ccnumhidelen);

                // Read encrypted track data
                char cryptType = ss.ReadChar();
                if (cryptType == 'B')
                {
                    // These 20 characters and the 4 read next are joined into a 24-character Ksn.
                    string ksn = ss.ReadString(20);
                    string datastring = ss.ReadString(4);

                    string iccardlenstr = ss.ReadString(2);
                    int iccarddatalen = Int32.Parse(iccardlenstr);

                    // Each of the three blocks that follow is a two-digit decimal length plus that
                    // many characters, so none can exceed 99 characters.
                    string iccarddata = tsd.iccarddata = ss.ReadString(iccarddatalen);

                    string aespanlenstr = ss.ReadString(2);
                    int aespanlen = Int32.Parse(aespanlenstr);
                    string aespan = ss.ReadString(aespanlen);

                    string lsdatalenstr = ss.ReadString(2);
                    int lsdatalen = Int32.Parse(lsdatalenstr);
                    string lsdatastr = ss.ReadString(lsdatalen);
                    tsd.lscarddata = lsdatastr;

                    char langchar = ss.ReadChar();
                    tsd.languageCode = new String(new char[] { langchar, cryptflag });

                    tsd.aespan = aespan;
                    tsd.maskedpan = first6 + maskstr + last4;

                    evtFields.Ksn = ksn + datastring;
                    if (0 < nameLen)
                    {
                        // The layout is 'B', masked PAN, '^', name, '^', expiry, service code.
                        evtFields.Track1Masked = String.Format("B{0}{1}{2}^{3}^{4}{5}", first6, maskstr, last4, ccname, expdate, serviceCode);
                    }
                    evtFields.Track2Masked = tsd.maskedpan + "=" + expdate + serviceCode;
                    evtFields.Track2Encrypted = iccarddata;
                    evtFields.MsrType = "ingenico";
                    evtFields.EncryptionMode = "onguard";
                    evtFields.Encrypted = true;
                    tsd.Success = true;
                    return tsd;
                }
                else
                {
                    // Success is not set on either error path and the rest of the record is left
                    // unread. The caller gets errorMessage instead.
                    tsd.errorMessage = "Unsupported cryptType " + cryptType;
                }
            }
            else
            {
                tsd.errorMessage = "Unsupported cryptflag " + encryptFlag;
            }

            return tsd;
        }
        
        /// <summary>
        /// This is the function that corresponds to MagTekDevice::clearAndParseSredData
        /// </summary>
        public static TeliumSredData ParseTeliumSredData(StringScanner ss, MsrEventFields evtFields, bool manualEntry)
        {
            // Same stream layout and masking as the obsolete overload, but it writes
            // MsrEventFields and MsrEventType.
            TeliumSredData tsd = new TeliumSredData();

            tsd.manual = manualEntry;
            string first6 = ss.ReadString(6);
            string last4 = ss.ReadString(4);

            // Number of digits to hide from first6 and last4
            string ccpanhidelenstr = ss.ReadString(2);

            // The field is two characters wide, so the value is at most 99. Values under 10 take
            // the shortening branch below.
            int ccpanhidelen = Int32.Parse(ccpanhidelenstr);

            tsd.first6 = first6;
            tsd.last4 = last4;

            // MagTekDevice::clearAndParseSredData decrements ccpanhidelen by 10.
            int ccnumhidelen = ccpanhidelen - 10;

            // Example: a value of 12 gives 2 hidden digits, and the masked PAN becomes 6 + 2 + 4 =
            // 12 characters.
            if (ccnumhidelen < 0)
            {
                ccnumhidelen = 0;

                // I think the purpose of this code is to handle manually entered credit
                // card numbers that are shorter than 10 digits.
                if (ccpanhidelen < 6)
                {
                    first6 = first6.Substring(0, ccpanhidelen);
                    last4 = "";
                }
                else
                {
                    int ccnumshowlen = ccpanhidelen - 6;
                    // A value of 6 to 9 gives ccnumshowlen 0 to 3, so Substring keeps 0 to 3
                    // trailing digits. For example, 6 gives Substring(4), an empty string.
                    last4 = last4.Substring(4 - ccnumshowlen);
                }
            }
            
            char mod10 = ss.ReadChar();
            // Only the character '1' counts as a passing check. Any other character, including a
            // missing digit read as something else, gives false.
            tsd.mod10ok = (mod10 == '1');
            string expdate = ss.ReadString(4);
            string serviceCode = ss.ReadString(3);
            tsd.serviceCode = serviceCode;

            // Weird order so that the stream corresponds to the one in MagTekDevice::clearAndParseSredData.
            // For some reason, the language code needs to come after the name.
            char cryptflag = ss.ReadChar();

            int nameLen;
            string ccname;
            if (manualEntry)
            {
                nameLen = 0;
                ccname = String.Empty;
            }
            else
            {
                string namelenstr = ss.ReadString(2);
                // The name length is two digits, so the name can be at most 99 characters.
                nameLen = Int32.Parse(namelenstr);
                ccname = ss.ReadString(nameLen);
            }
            tsd.nameOnCard = ccname;

            //Encrypted flag dictates what should follow it.
            char encryptFlag = ss.ReadChar();

            // This runs before the flag is checked, so the event type is set even when the record
            // is later rejected.
            if (evtFields.EventType == default(MsrEventType))
            {
                evtFields.EventType = MsrEventType.Authorize;
            }

            if (encryptFlag == '0')
            {
                tsd.cryptflag = false;

                // Clear text tacked onto end of SRED data.
                string tr1len = ss.ReadString(2);
                int nTr1Len = Int32.Parse(tr1len);
                SecretString cleartrack1 = null;
                if (nTr1Len > 0)
                {
                    // The same SecretString reference is stored on both the result and the event
                    // fields.
                    cleartrack1 = ss.ReadSecretString(nTr1Len);
                    tsd.clearTrack1 = cleartrack1;
                    evtFields.Track1 = cleartrack1;
                }

                string tr2len = ss.ReadString(2);
                int nTr2Len = Int32.Parse(tr2len);
                SecretString cleartrack2 = null;
                if (nTr2Len > 0)
                {
                    cleartrack2 = ss.ReadSecretString(nTr2Len);
                    tsd.clearTrack2 = cleartrack2;
                    evtFields.Track2 = cleartrack2;
                }

                // CRITICAL: Language code has to be read LAST in a clear card, because
                // the positive speller might send more data past the end, and we have
                // to consieder this as belonging to the 'language code' string.
                char langchar = ss.ReadChar();
                tsd.languageCode = new String(new char[] { langchar, cryptflag });

                tsd.Success = true;
                return tsd;
            }
            else if (encryptFlag == '1')
            {
                tsd.cryptflag = true;

                // Stays empty when the length was under 10, so the masked PAN then holds only the
                // shortened first and last digits.
                string maskstr = new String('0', ccnumhidelen);

                // Read encrypted track data
                char cryptType = ss.ReadChar();
                // Only if this is an iCarD device, can we parse the data in this message.
                if (cryptType == 'B')
                {
                    string ksn = ss.ReadString(20);
                    string datastring = ss.ReadString(4);

                    string iccardlenstr = ss.ReadString(2);
                    int iccarddatalen = Int32.Parse(iccardlenstr);

                    // Unlike the obsolete overload, this data goes only to Track2Encrypted and is
                    // not stored on the result.
                    string iccarddata = ss.ReadString(iccarddatalen);

                    string aespanlenstr = ss.ReadString(2);
                    int aespanlen = Int32.Parse(aespanlenstr);
                    string aespan = ss.ReadString(aespanlen);

                    string lsdatalenstr = ss.ReadString(2);
                    int lsdatalen = Int32.Parse(lsdatalenstr);
                    string lsdatastr = ss.ReadString(lsdatalen);
                    tsd.lscarddata = lsdatastr;

                    char langchar = ss.ReadChar();
                    tsd.languageCode = new String(new char[] { langchar, cryptflag });

                    tsd.aespan = aespan;
                    tsd.maskedpan = first6 + maskstr + last4;

                    // The 24-character key serial goes to TrackKsn here, not Ksn.
                    evtFields.TrackKsn = ksn + datastring;
                    if (0 < nameLen)
                    {
                        evtFields.Track1Masked = String.Format("B{0}{1}{2}^{3}^{4}{5}", first6, maskstr, last4, ccname, expdate, serviceCode);
                    }
                    // Example: a 16-character masked PAN, '=', a 4-character expiry and a
                    // 3-character service code give 24 characters.
                    evtFields.Track2Masked = tsd.maskedpan + "=" + expdate + serviceCode;
                    evtFields.Track2Encrypted = iccarddata;
                    // These three values are the same fixed labels for every 'B' record.
                    evtFields.MsrType = "ingenico";
                    evtFields.EncryptionMode = "onguard";
                    evtFields.Encrypted = true;
                    tsd.Success = true;
                    return tsd;
                }
                else
                {
                    // Only crypt type 'B' is decoded. cryptflag is already true here even though
                    // no encrypted data was read.
                    tsd.errorMessage = "Unsupported cryptType " + cryptType;
                }
            }
            else
            {
                tsd.errorMessage = "Unsupported cryptflag " + encryptFlag;
            }

            // Reached only from the two error branches, with Success not set by this method.
            return tsd;
        }
    }

}
