/*
 * Turns the text of a BIN file into a sorted list of six-character prefixes, which getBin checks
 * by binary search. The first line is kept as a header, which getFexcoDate parses for a date. The
 * last non-blank line is dropped as a footer. Null input gives a one-entry list and no header, so
 * getFexcoDate then returns the current time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace WelsaLor
{
    public class DCCBinRange
    {
        List<String> allBinList;
        String header, footer;
        public DateTime CreateDateTime;
        public DCCBinRange(String allBins) 
        {

            if (allBins == null)
            {
                allBinList = new List<String>();
                allBinList.Add("000000");
                header = null;
                footer = null;
            }
            else
            {
                allBinList = allBins.Split(new string[] { "\r\n", "\n", "\n\r", "\r" }, StringSplitOptions.None).ToList();

                header = allBinList.First();
                footer = allBinList.Last();

                //Sometinmes the file has 2 EOL chars at the end so the 'Last' is a blank
                if (String.IsNullOrEmpty(footer))
                {
                    allBinList.Remove(allBinList.Last());
                    footer = allBinList.Last();
                }


                //List needs to binary search to seek to BIN
                //Get rid of the header/footer
                allBinList.Remove(header);
                allBinList.Remove(footer);

                for (int i = 0; i < allBinList.Count; i++)
                {
                    // Every data line must hold at least six characters, or Substring throws
                    // ArgumentOutOfRangeException.
                    allBinList[i] = allBinList[i].Substring(0, 6);
                }

                allBinList.Sort();

                CreateDateTime = DateTime.Now;
            }
            
        }

        public Boolean getBin(String binDigits)
        {
            // Sort and BinarySearch both use the default string comparer, so the lookup follows
            // the order built in the constructor; only a value equal to a stored prefix is found.
            int index = allBinList.BinarySearch(binDigits);
            
            if (index < 0) return false;
            else return true;
        }

        public DateTime getFexcoDate()
        {
            //Parse header to pull out date
            if (header != null)
            {
                // Builds "<chars 4-7>-<chars 8-9>-<chars 10-11>" and parses it with the current
                // culture; a header shorter than 12 characters throws.
                String month = header.Substring(4, 4);
                String day = header.Substring(8, 2);
                String year = header.Substring(10, 2);
                String mydate = month + "-" + day + "-" + year;
                DateTime f = DateTime.Parse(mydate);

                return f;
            }
            else
                return DateTime.Now;
        }

        public DateTime getFexcoDate(FileInfo f)
        {
            return (f.CreationTime);
        }
        


     }
}
