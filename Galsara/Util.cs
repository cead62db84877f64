using System;
using System.ComponentModel;

namespace Galsara
{
	public class Util : System.ComponentModel.Component
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public Util(System.ComponentModel.IContainer container)
		{
			///
			/// Required for Windows.Forms Class Composition Designer support
			///
			container.Add(this);
			InitializeComponent();
		}

		public Util()
		{
			///
			/// Required for Windows.Forms Class Composition Designer support
			///
			InitializeComponent();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}
		#endregion

		public string checksum(string str_input)
		{
			byte b_CheckSum=0;
            string str_output;
			foreach(char c in str_input)
			{
				// The sum wraps modulo 256, so "AB" gives 65+66=131 and is sent as "83".
				// Convert.ToByte throws OverflowException for any char above 255.
				b_CheckSum = (byte)(b_CheckSum + Convert.ToByte(c));
			}
			str_output = str_input + b_CheckSum.ToString("X2");
			return str_output;
		}

		public bool checksum_OK(string str_input, out string str_output)
		{
			string str_chkCode;
			byte b_CheckSum = 0;
			str_output = "";

			if(str_input.Length >= 3 && str_input.Substring(0,1) == "A")
			{
				// The body lies between the leading "A" and the last two characters. It stays in
				// the out value even when the checksum fails.
				str_output = str_input.Substring(1,str_input.Length - 3);
				str_chkCode = str_input.Substring(str_input.Length - 2,2);

				foreach(char c in str_output)
				{
                    b_CheckSum = (byte)(b_CheckSum + Convert.ToByte(c));
				}

				// The comparison is case-sensitive, so only uppercase hex checksums pass.
				if(b_CheckSum.ToString("X2") == str_chkCode)
				{
					return true;
				}
			}
			return false;
		}
	}
}
