/*
 * Converts dotted IPv4 text to a uint with the first octet in the top byte, and back again.
 * IsNumeric accepts text made only of digits and dots.
 */
namespace LogViewLib{
	/// <summary>
	/// Summary description for AddrConv.
	/// </summary>
	public class AddrConv
	{
		public static uint StringToUInt(string addrStr)
		{	
			uint ip= 0;

			uint pow=1;
			uint digit=1;
			for(int n=addrStr.Length-1;n>=0;n--)
			{
				if(addrStr[n]=='.')
				{
					digit=digit<<8;
					pow=digit;
				}
				else
				{
					ip+=(uint)(addrStr[n]-'0')*pow;
					pow*=10;
				}
			}
			return ip;
		}

		public static bool IsNumeric(string addrStr)
		{	
			for( int n=0;n<addrStr.Length;n++)
				if(!char.IsDigit(addrStr[n]) && addrStr[n]!='.')
					return false;

			return true;
		}

		public static string UIntToString(uint addr)
		{
			return 
				((addr>>24)&255).ToString()+"."+
				((addr>>16)&255).ToString()+"."+
				((addr>>8)&255).ToString()+"."+
				((addr)&255).ToString();
		}
	}
}
