/*
 * Builds one string from chip data elements: for each element, 'D' for an Interac tag or 'T'
 * otherwise, the tag id, ':', the value length in hex, ':h', the value in hex, and a 0x1C
 * separator.
 */
using System.Collections.Generic;
using System.Text;
using MsrLib;
using OperaServiceLibrary.SyroLix;

namespace ObviRia
{
	internal sealed class RbaChipDataFormatter
	{
		public static string FormatChipData(IEnumerable<ChipDataElement> data)
		{
			StringBuilder sb = new StringBuilder();

			foreach (ChipDataElement cde in data)
			{
				byte[] tag = cde.Value;
				ChipTagInfo tagInfo = cde.GetTagInfo(throwOnError: true);

				if (tagInfo.IsInteracTag)
					sb.Append('D');
				else
					sb.Append('T');
				sb.Append(tagInfo.TagIdString);
				sb.Append(':');
				// A 300-byte value gives "012c", a 10-byte value gives "0a".
				if (tag.Length >= 0x0100)
				{
					sb.Append(tag.Length.ToString("x4"));
				}
				else
				{
					sb.Append(tag.Length.ToString("x2"));
				}
				sb.Append(':');
				sb.Append('h');
				sb.Append(HexUtil.HexFromBytes(tag));

				//Separator is 0x1c + 0x20, but ignore the 0x20 here
				sb.Append((char)0x1c);
			}

			return sb.ToString();
		}
	}
}
