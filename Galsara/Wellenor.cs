using System;
using System.Threading;
using System.ComponentModel;
using System.Drawing;
using System.IO.Ports;

namespace Galsara
{
	[ToolboxBitmap(typeof(Wellenor))]

	public class Wellenor : System.ComponentModel.Component
	{
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// AIN is used by the ReadAnalog function to specify the external pins to measure. 
		/// </summary>
		public enum AIN
		{
			AIN0			= 0x00,
			AIN1			= 0x01,
			AIN2			= 0x02,
			AIN3			= 0x03,
			AIN4			= 0x04,
			AIN5			= 0x05,
			COM				= 0x08,
			DIODE			= 0x0F /*!< internal temperature sensor */
		};

		/// <summary>
		/// CALIBRATION is used to define CALIBRATION setting in the ConfigAnalogAdvance function.
		/// </summary>
		public enum CALIBRATION
		{
			No_Cal			= 0, 	/*!< no calibration */
			Self_Cal_Offset_Gain	= 1,
			Self_Cal_Offset		= 2,
			Self_Cal_Gain		= 3,
			Sys_Cal_Offset		= 4,
			Sys_Cal_Gain		= 5
		};

		/// <summary>
		/// EVENTORTIMED is used by the ConfigPWMCounter function to select event or timed mode operation for the counter input.
		/// </summary>
		public enum EVENTORTIMED
		{
			Timed			= 0,
			Event			= 1
		};

		/// <summary>
		/// FILTER is used to define FILTER setting in the ConfigAnalogAdvance function.
		/// </summary>
		public enum FILTER
		{
			Auto			= 0,	/*!< filter is selected based on the oversampling ratio*/
			Fast_Settling		= 1, 	/*!< 2nd order sinc filter used when there is a change in channel */
			Sinc_2			= 2, 	/*!< normal setting with speed of SINC^2 filter */
			Sinc_3			= 3	/*!< filter settles the fastest with the noise choise */
		};

		/// <summary>
		/// PGA is used to specify the Gain of the A/D Converter PGA in the Config function.
		/// </summary>
		public enum PGA
		{
			G1			= 0x00,
			G2			= 0x01,
			G4			= 0x02,
			G8			= 0x03,
			G16			= 0x04,
			G32			= 0x05,
			G64			= 0x06,
			G128			= 0x07
		};

		/// <summary>
		/// POLARITY is used to select Bipolar or Unipolar mode for A/D conversions
		/// </summary>
		public enum POLARITY
		{
			Unipolar	= 0x01,
			Bipolar		= 0x00
		};
		
		/// <summary>
		/// PWMORCNT is used by the ConfigPWMCounter function to select pwm or counter operation for the Green LED.
		/// </summary>
		public enum PWMORCNT
		{
			Count			= 0x00,
			PWM			= 0x01
		};
		
		/// <summary>
		/// REF is used to define REF setting in the ConfigAnalogAdvance function.
		/// </summary>
		public enum REF
		{
			Internal		= 1, /*!< VAVDD-VAVSS Reference */
			External		= 0 /*!< VRH1-VRL1 Reference */
		};
		
		/// <summary>
		/// VREF is used to is used to define VREF setting in the ConfigAnalogAdvance function.
		/// </summary>
		public enum VREF
		{
			V2_5			= 1 /*!< select the 2.5 volt Internal Reference External Reference is connected to pins IREFOUT and IREFADJ*/,
			V1_25			= 0 /*!< select the 1.25 volt Internal Reference */
		};
		
		/// <summary>
		/// Constructor with container to include this object with a form
		/// </summary>
		public Wellenor(System.ComponentModel.IContainer container)
		{
			///
			/// Required for Windows.Forms Class Composition Designer support
			///
			container.Add(this);
			InitializeComponent();
		}

		/// <summary>
		/// Constructor to include this object without a form (unusual)
		/// </summary>
		public Wellenor()
		{
			InitializeComponent();
		}
		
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
		private Util util1 = new Util();
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.util1 = new Galsara.Util(this.components);
		}
		#endregion

		SerialPort e300;
		Conduit s300;
		bool _CommOpen;
		bool _Simulation;
		string _HwId;
		string _CommPort;
		int _DIO_Config = 0x08;
		int _DIO = 0xFF;
		int _Counter;
		int _MSINT = 100;
		/// <summary>
		/// These are the startup register images. 0x30 sets REF Internal and VREF V2_5 with gain 0,
		/// and 0x41 sets Unipolar with calibration 1. They agree with _Gain, _Polarity and _VRef,
		/// which ReadAnalog uses for scaling, so the register images and those fields must change
		/// together.
		/// </summary>
		int _ADCON0 = 0x30;
		int _ADCON1 = 0x41;
		int _Decimation = 0x7F1;	//2033
		int _ACLK = 0x10;
		PGA _Gain = PGA.G1;
		POLARITY _Polarity = POLARITY.Unipolar;
		VREF _VRef = VREF.V2_5;
		int _ODAC = 0;
		PWMORCNT _PWMOrCnt = PWMORCNT.PWM;
		EVENTORTIMED _EventOrTimed;
		
		/// <summary>
		/// Returns a string containing the manufacturing identifier installed in the unused 8 EEPROM bytes.
		/// Read only if the Open function has completed successfully.
		/// </summary>
		public string HwId
		{
			get{return _HwId;}
		}
		
		/// <summary>
		/// Returns a string containing the name of the serial port to which the GALSARA 300 module is connected.
		/// Read only if the Open function has completed successfully.
		/// </summary>
		public string CommPort
		{
			get{return _CommPort;}
		}
		
		/// <summary>
		/// If true, simulate without the hardware attached.
		/// Must be set true before calling Open.
		/// </summary>
		public bool Simulation
		{
			set{_Simulation = value;}
			get{return _Simulation;}
		}
		
		/// <summary>
		/// Call Open before using any other function to open a serial communications port
		/// to the GALSARA 300 data acquisition/control module.
		/// Search all available serial ports for the proper communication port.
		/// Return true if GALSARA 300 module is found.
		/// </summary>
		public bool Open()
		{
			if(_Simulation)
			{
				// In simulation no serial port is used, and every command is answered by the
				// Conduit.
				s300 = new Conduit();
				string retstr;
				retstr = _TransactCommand(">i??");
				if(retstr.IndexOf("GALSARA") != -1)
				{
					util1.checksum_OK(retstr, out _HwId);
					return true;
				}
				else
					return false;
			}
			else if(IdDevice())
			{
				e300 = new SerialPort(_CommPort,115200,System.IO.Ports.Parity.None,8,System.IO.Ports.StopBits.One);
				e300.NewLine = "\r";
				e300.ReadTimeout = 3000;
				e300.Open();
				_CommOpen = true;
			}
			// This stays false when no port answers.
			return _CommOpen;
		}
		
		/// <summary>
		/// Use this form of Open if you know which serial port is connected to the GALSARA 300 module.
		/// If Find is true, all ports are searched as in Open().
		/// Otherwise the port given in Comm_Port (ie "COM1") is opened.
		/// Returns true if the communications port is open.
		/// </summary>
		public bool Open(bool Find, string Comm_Port)
		{
			if(_Simulation)
			{
				s300 = new Conduit();
				string retstr;
				retstr = _TransactCommand(">i??");
				if(retstr.IndexOf("GALSARA") != -1)
				{
					util1.checksum_OK(retstr, out _HwId);
					return true;
				}
				else
					return false;
			}
			else
			{
				if(Find)
				{
					Open();
				}
				else
				{
					string buffer;
					_CommPort = Comm_Port;
					e300 = new SerialPort(Comm_Port,115200,System.IO.Ports.Parity.None,8,System.IO.Ports.StopBits.One);
					e300.ReadTimeout = 3000;
					e300.NewLine = "\r";
					e300.Open();
					// This path returns true once the port is open, even if the reply does not
					// identify the module.
					_CommOpen = e300.IsOpen;
					buffer = ">" + util1.checksum("i");
					e300.WriteLine(buffer);
					buffer = e300.ReadLine();
					util1.checksum_OK(buffer, out _HwId);
				}
			return _CommOpen;
			}
		}
		
		//This function cycles through all the serial ports that are available on your computer
		//It opens each one and sends a command out to see if it a Galsara 300 board is connected
		//it sets the comm port to the valid serial port if found  
		private bool IdDevice()
		{
			bool return_value = false;
			string[] ports = SerialPort.GetPortNames();
			//Now try to communicate with each serial port
			foreach(string port in ports)
			{
				//define the COM port
				string buffer;
				buffer = "port not found";
				SerialPort test = new SerialPort(port,115200,System.IO.Ports.Parity.None,8,System.IO.Ports.StopBits.One);
				// The short timeout keeps the scan across all ports fast. The first port whose
				// reply contains "GALSARA" wins, and each probe port is closed before Open reopens
				// the chosen one with a 3000 ms timeout.
				test.ReadTimeout = 200;
				test.NewLine = "\r";
				//open and write to the com port and wait for the reply
				try
				{
					test.Open();
		    
					//copy echo buffer 
					buffer = ">" + util1.checksum("i");
					test.WriteLine(buffer);

					try
					{
						buffer = test.ReadLine();
					}
					catch
					{
						buffer = "timeout";			
					}
					test.Close();
				}
				catch
				{
					buffer = "port not found";
				}
				//if correct response then we found the Device
				if(buffer.IndexOf("GALSARA") != -1)
				{
					util1.checksum_OK(buffer, out _HwId);
					_CommPort = port;
					return_value = true;
					break;
				}

			}//end foreach ports to comm 

			return return_value;  //module not found   
		}
		
		/// <summary>
		/// Config_DIO sets the lower 3 bits of the Digital I/O port.
		/// Value must be set before issuing the Write_DIO command.
		/// The genereal rule to set upper 5 bits is 1 for output, and 0 for input.
		/// Example: if bit 6 is output and bit 7 is input, then Value = 64.
		/// Use ConfigDIO before WriteDigitalPort to set the DIO direction.
		/// </summary>
		public bool ConfigDIO(int Value)
		{
			if(Value <= 0xFF)
			{		
				_DIO_Config = Value;
				return true;
			}
			else
				return false;
		}
		
		/// <summary>
		/// Configure the Green LED to be either a PWM or Counter.
		/// Configure the PWM to PWM or Event mode.
		/// Set the MSInt (MilliSecond Interrupt) time equal to the PWM or Count period.
		/// For systems that need the PWM needs to be accurate, this period can be checked by
		/// examine the WELLENOR with a 'scope.
		/// Set SetCount = 0 if you would like the PWM or Counter to run continuously.
		/// Since the time base is 512*Baud Divisor, a Baud of 600 gives 1.38 mS/bit
		/// This resolution is enough for most applications.
		/// The time is not truely a "mSec" time since it is derived from the external
		/// PLL and a division by 1440, but is not recommended for a time standard, if you 
		/// are just deriving a "system clock."  Tolerance of the PWM period is +/- 5%.
		/// </summary>
		public bool ConfigPWMCounter (PWMORCNT PWMOrCnt, EVENTORTIMED EventOrTimed, int MSInt, int SetCount)
		{
			_MSINT = MSInt;
			_PWMOrCnt = PWMOrCnt;
			_EventOrTimed = EventOrTimed;
			// Bit 0 selects PWM or Count and bit 1 selects Event or Timed, giving values 0..3.
			int MSCntrl =  (int)PWMOrCnt + (int)EventOrTimed * 2;
			string buffer, retstr;
			if (PWMOrCnt==PWMORCNT.Count && EventOrTimed==EVENTORTIMED.Event)
			{			
				// Only Count with Event sends SetCount. MSInt fits the two hex digits only in the
				// range 0..255.
				buffer = ">" + util1.checksum("133" + _MSINT.ToString("X2") + MSCntrl.ToString("X2") + SetCount.ToString("X4"));
				retstr = _TransactCommand(buffer);
				if(retstr.Substring(0,1)=="A")
				{
					return true;
				}
				else
					return false;
			}
			else
			{
				buffer = ">" + util1.checksum("130" + _MSINT.ToString("X2") + MSCntrl.ToString("X2"));
				retstr = _TransactCommand(buffer);
				if(retstr.Substring(0,1)=="A")
				{
					return true;
				}
				else
					return false;
			}
		}
		
		/// <summary>
		/// Set ADC Control registers based on the parameters.
		/// InputLimit specifies the how large will be the input signal.
		/// Choose the smallest range reasonable to get the best detail.
		/// Select Unipolar or Bipolar for a/d conversion.
		/// Select SampleFreq in Hz to specify what frequency is best to sample the input signal.
		/// </summary>
		public bool ConfigAnalog (double InputLimit, POLARITY Polarity, int SampleFreq)
		{
			if(InputLimit > 2.5) InputLimit = 2.5;
			// The gain is the largest power of two whose span still covers InputLimit. For 0.3 V,
			// log2(8.33) = 3.06 truncates to 3, giving G8 with a 0.3125 V span. Only limits above
			// about 0.0098 V keep the gain within the three PGA bits 0..7.
			int _gain = (int)Math.Log(2.5/InputLimit,2);
			_ADCON0 = (_ADCON0 & 0xF8) | _gain;
			_Gain = (PGA)_gain;
			_ADCON1 = (_ADCON1 & 0xBF) | ((int)Polarity<<6);
			_Polarity = Polarity;
			// 170/SampleFreq is integer division done before the conversion to double. 10 Hz gives
			// 17-1 = 16, and anything above 85 Hz gives 0 or less and is raised to 1. SampleFreq 0
			// throws DivideByZeroException.
			double ACLK = 170/SampleFreq -1;
			if(ACLK < 1)ACLK = 1;
			_ACLK = (int)ACLK;
			// The result is truncated. At 10 Hz, 345606.25/(17*10) = 2033, the same as the default
			// _Decimation.
			_Decimation = (int)(345606.25/((_ACLK+1) * SampleFreq));
			// Decimation is kept at 2047 or below by trying one larger ACLK step. At 9 Hz, ACLK 17
			// gives 2133, so ACLK becomes 18 and decimation becomes 2021.
			if(_Decimation > 2047)
			{
				_ACLK++;
				_Decimation = (int)(345606.25/((_ACLK+1) * SampleFreq));
			}
			return ConfigAnalogAdvance();
		}
		
		/// <summary>
		/// Set ADC Control registers to the requested values.
		/// Polarity is Bipolar or Unipolar.
		/// Filter corresponds to g_flt- in the Spec Sheet.
		/// Gain is selected.
		/// ACLK is selected.
		/// Decimation is selected.
		/// VRef is selected.
		/// </summary>
		public bool ConfigAnalogAdvance (POLARITY Polarity, FILTER Filter, CALIBRATION Calibration, 
		                                 bool BOD, REF Reference, VREF VRef, bool Buffer, PGA Gain,
		                                 int ACLK, int Decimation, int ODAC)
		{
			// ADCON1 layout: bit 6 is polarity, bits 4-5 are the filter, and bits 0-2 are the
			// calibration mode.
			_ADCON1 = (_ADCON1 & 0xBF) | ((int)Polarity<<6);
			_Polarity = Polarity;
			_ADCON1 = (_ADCON1 & 0xCF) | ((int)Filter<<4);
			_ADCON1 = (_ADCON1 & 0xF8) | (int)Calibration;
			int _flag;
			if(BOD)
				_flag = 0x01;
			else
				_flag = 0x00;
			// ADCON0 layout: bit 6 is BOD, bit 5 is the reference, bit 4 is VREF, bit 3 is the
			// buffer, and bits 0-2 are the PGA gain.
			_ADCON0 = (_ADCON0 & 0xBF) | (_flag <<6);
			_ADCON0 = (_ADCON0 & 0xDF) | ((int)Reference <<5);
			_ADCON0 = (_ADCON0 & 0xEF) | ((int)VRef <<4);
			_VRef = VRef;
			if(Buffer)
				_flag = 0x01;
			else
				_flag = 0x00;
			_ADCON0 = (_ADCON0 & 0xF7) | _flag <<3;
			_ADCON0 = (_ADCON0 & 0xF8) | (int)Gain;
			_Gain = Gain;
			_ACLK = ACLK;
			_Decimation = Decimation;
			_ODAC = ODAC;
				
			return ConfigAnalogAdvance();
		}
		
		/// <summary>
		/// Sends the ODAC, ADCON0, ADCON1, Decimation and ACLK settings to the external Delta Sigma ADC.
		/// </summary>
		public bool ConfigAnalogAdvance()
		{
			string retstr, buffer;
			buffer = ">" + util1.checksum("03F" + _ODAC.ToString("X2") + _ADCON0.ToString("X2") + _ADCON1.ToString("X2") + _Decimation.ToString("X4") + _ACLK.ToString("X2"));
			retstr = _TransactCommand(buffer);
			if(retstr.Substring(0,1)=="A")
			{
				return true;
			}
			else
				return false;
		}
		
		/// <summary>
		/// Read the differential analog input specified by PositiveInput and NegativeInput.
		/// P0 lead is positive and the P1 lead is negative.
		/// </summary>
		public double ReadAnalog(AIN PositiveInput, AIN NegativeInput)
		{
			int RawData;
			return ReadAnalog(PositiveInput, NegativeInput, out RawData);
		}
		
		/// <summary>
		/// Read Analog as above with a RawData parameter to get the actual A/D number.
		/// </summary>
		public double ReadAnalog(AIN PositiveInput, AIN NegativeInput, out int RawData)
		{
			string buffer, retstr;
			// The positive input goes in the high nibble and the negative input in the low nibble.
			// AIN2 against COM gives 0x28.
			int Pins = (int)PositiveInput * 16 + (int)NegativeInput;
			buffer = ">" + util1.checksum("t" + Pins.ToString("X2"));
			retstr = _TransactCommand(buffer);
			string data;
			if(util1.checksum_OK(retstr,out data))
			{
				// The reply is a 24-bit code. In bipolar mode, codes above 0x7FFFFF are negative
				// two's complement values.
				int Value = int.Parse(data,System.Globalization.NumberStyles.HexNumber);
				if(_Polarity == POLARITY.Bipolar)
				{
					if(Value > 0x7FFFFF)
						Value -= 0x1000000;  //sign extend the negative number
					// Doubling puts a bipolar code on the same full-scale factor as a unipolar
					// one.
					Value *= 2;  //double to get 25 bits
				}
				int divider = 1 << (int)_Gain;
				Value = Value/divider;
				// Full scale is 1.25*(VRef+1): 2.5 V for V2_5 and 1.25 V for V1_25. A unipolar G1
				// code of 0x800000 reads about 1.25 V.
				double Measure = (double)Value * 1.25 * ((int)_VRef+1)/0xFFFFFF;
				// RawData is the value after sign extension, doubling and gain division, not the
				// code as received.
				RawData = Value;
				return Measure;
			}
			else
			{
				// A reply that fails the check returns 0 V, which cannot be told apart from a real
				// zero reading.
				RawData = 0;
				return 0;
			}
		}
		
		/// <summary>
		/// Reads the analog input and fills the returned array with data.
		/// The array size is sent as a parameter.
		/// Make sure the array is not too big since this process consumes memory and performance.
		/// </summary>
		public double[] ReadAnalogWaveform(AIN PositiveInput, AIN NegativeInput, int NumberOfSamples)
		{
			double[] Measure = new double[NumberOfSamples];
			string buffer, retstr, data;
			int Pins = (int)PositiveInput * 16 + (int)NegativeInput;
			buffer = ">" + util1.checksum("v"+ Pins.ToString("X2") + NumberOfSamples.ToString("X4"));
			retstr = _TransactCommand(buffer);
			if(util1.checksum_OK(retstr,out data))
			{
				int Value=0, divider;
				string substr;
				for(int loop=0; loop < NumberOfSamples; loop++)
				{
					// Each sample is four hex digits, so a reply with fewer than 4*NumberOfSamples
					// characters throws ArgumentOutOfRangeException.
					substr = data.Substring(loop*4,4);
					Value = int.Parse(substr,System.Globalization.NumberStyles.HexNumber);
					if(_Polarity == POLARITY.Bipolar)
					{
						if(Value > 0x7FFF)
							Value -= 0x10000;  //sign extend the negative number
						Value *= 2;  //double to get 1 more bits
					}
					divider = 1 << (int)_Gain;
					Value = Value/divider;
					// Waveform samples are 16 bits, so they scale by 0xFFFF instead of 0xFFFFFF.
					Measure[loop] = (double)Value * 1.25 * ((int)_VRef+1)/(0xFFFF);
				}
			}
			// If the reply fails the check, the array is returned with all samples left at zero.
			return Measure;
		}
		
		/// <summary>
		/// Write the PWM output with the given Period and DutyCycle.
		/// DutyCycle can be 0 <= Duty Cycle <= 100%.
		/// </summary>
		public bool WritePWM(double Period, double DutyCycle)
		{
			string buffer, retstr;
			int TurnOn, TurnOff;
			// For Period 1000 and DutyCycle 25, term1 is 1843.2, TurnOn is 65546-1382 = 64164 and
			// TurnOff is 65546-460 = 65086.
			double term1 = Period*1.8432;
			double term2 = DutyCycle/100;
			
			TurnOn = _DeadTimeComp(term1 * (1-term2));
			TurnOff = _DeadTimeComp(term1 * (term2));
			
			buffer = ">" + util1.checksum("EF0" + TurnOn.ToString("X4") + TurnOff.ToString("X4"));
			retstr = _TransactCommand(buffer);
			if(retstr.Substring(0,1)=="A")
			{
				return true;
			}
			else
				return false;
			
		}
		
		/// <summary>
		/// Dimmer is Volatile, so export value is between 0 and 1,
		/// but the dimmer can be 0 to 100% duty cycle
		/// </summary>
		public bool WriteAnalog(double Value)
		{
			if(Value > 1)	//normalized between 0 and 1
				return false;
			else if(Value < 0)
				return false;
			string buffer, retstr;
			// The value is truncated, so 0.5 sends 127.
			int dim = (int)(Value * 255);
			buffer = ">" + util1.checksum("E01" + dim.ToString("X2"));
			retstr = _TransactCommand(buffer);
			if(retstr.Substring(0,1)=="A")
			{
				return true;
			}
			else 
				return false;
		}
		
		
		
		/// <summary>
		/// WriteDigitalPort (value) writes Value to the Digital port as if it were an 8-bit byte.
		/// See ConfigDIO to setup the lower 3 bits.
		/// Value is linked the hardware 745164-1 DIO Module for opto-couplers.
		/// On the DIO module there are 5 opto outputs and 3 opto inputs.
		/// The rule to determine Value is 1 = DIODE off, 0 = DIODE on.
		/// Since the opto-coupler is a sink, a 0 here will turn the LED on
		/// Example: if outputs 3 and 4 are turned on, Value = 231
		/// Note that bits 0 to 2 are set to trigger the /Event interrupts with an Active Off state.
		/// Bits 
		/// Bit 0	/Event 0	FD9A active off
		/// Bit 1	/Event 1	FD9B active off
		/// Bit 2	/Event 2	FD9 active off
		/// Bit 3	DIO Module	ED9A - J0 pin 1 0oC > Ta 70oC active on
		/// Bit 4	-"-		ED9A - J0 pin 3
		/// Bit 5	-"-		ED9A - J0 pin 5
		/// Bit 6	-"-		ED9A - J0 pin 7
		/// Bit 7	-"-		ED9A - J0 pin 9
		///       --------------------------------------
		/// Bit 3-7	J0	pin 11		PU to +5 V
		/// 		J1	pin 1, J2 pin 1		PU to DGND
		/// 		J3	pin 1, J4 pin 1		PU to DGND
		/// 		J5	pin 1, J6 pin 1		PU to DGND
		/// </summary>
		public bool WriteDigitalPort(int Value)
		{
			// Bits set in _DIO_Config are always written high, and bits above 7 are dropped. With
			// the default 0x08, writing 0x00 sends 0x08.
			Value = (byte)(Value | _DIO_Config);
			string buffer, retstr;
			buffer = ">" + util1.checksum("D" + Value.ToString("X2"));
			retstr = _TransactCommand(buffer);
			if(retstr.Substring(0,1)=="A")
			{
				// The cache changes only on an acknowledged write, because WriteDigitalBit builds
				// its next value from it.
				_DIO = Value;
				return true;
			}
			else
			{
				return false;
			}
		}
		
		/// <summary>
		/// Reads the digital input DIO 
		/// </summary>
		public int ReadDigitalPort()
		{
			string buffer, retstr;
			buffer = ">" + util1.checksum("d");
			retstr = _TransactCommand(buffer);
			string data;
			if(util1.checksum_OK(retstr,out data))
			{
				// byte.Parse throws OverflowException if the data exceeds 0xFF.
				_DIO = byte.Parse(data,System.Globalization.NumberStyles.HexNumber);
				return _DIO;
			}
			else
				return -1;	
		}
		
		/// <summary>
		/// Read the current value of the counter and the resulting Period.
		/// </summary>
		public int ReadCounter(out double Period)
		{
			string buffer, retstr;
			buffer = ">" + util1.checksum("h");
			retstr = _TransactCommand(buffer);
			string data;
			if(util1.checksum_OK(retstr,out data))
			{
				_Counter = int.Parse(data,System.Globalization.NumberStyles.HexNumber);
 				// Period is (MSInt+1)/count*1000, so MSInt 100 and count 50 give 2020. A count of
 				// 0 gives Infinity rather than an exception.
 				Period = (double)(_MSINT+1) / _Counter * 1000;
				return _Counter;
			}
			else
			{
				Period = 0;
				return -1;
			}
		}
		
		/// <summary>
		/// Read a single bit (pin) from the digital port.
		/// ReadDigitalPort() is called to fill the local DIO variable with current state of DIO port.
		/// </summary>
		public bool ReadDigitalBit(int address)
		{
			int data  = 0x01;
			ReadDigitalPort();
			// If ReadDigitalPort fails, _DIO keeps its previous value and the bit comes from that
			// stale value.
			int buffer  = _DIO & (data << address);
			return !(buffer == 0);
		}

		/// <summary>
		/// WriteDigitalBit writes one bit to the 8-bit DIO port.
		/// Note that the lower three DIO addresses are configured as inputs at startup.
		/// </summary>
		public bool WriteDigitalBit(int address, bool state)
		{
			//shift the one to the required address
			int data  = 0x01;
			data <<= address;
			int OutValue;
			if(state)
				OutValue = _DIO | data;
			else 
				OutValue = _DIO & (data^0xFF); //clear the bit
			return WriteDigitalPort(OutValue);
		}

		/// <summary>
		/// To be safe close communications when program terminates
		/// </summary>
		public void Close()
		{
			if(_CommOpen)
			{
				// Simulation never sets _CommOpen, so Close does nothing in that mode.
				_CommOpen = false;
				e300.Close();
			}
		}

		/// <summary>
		/// Each call writes one frame ending in '\r' and blocks for exactly one reply line, so
		/// calls must not overlap. On a real port, a missing reply throws TimeoutException. Callers
		/// that test Substring(0,1) throw on an empty reply.
		/// </summary>
		string _TransactCommand(string sendstring)
		{
			if(_Simulation)
			{
				return s300.TransactCommand(sendstring);
			}
			else
			{
				e300.WriteLine(sendstring);
				return e300.ReadLine(); 
			}
		}
		
		int _DeadTimeComp(double RawValue)
		{
			// The raw count is truncated and subtracted from 65546, then clamped to 0..65535. Raw
			// counts of 10 or less all give 65535.
			int perv = 65546-(int)RawValue;
			if(perv < 0)
				return 0;
			else if(perv > 65535)
				return 65535;
			else 
				return perv;
		}
		
		/// <summary>
		/// Delays execution for the given number of milliseconds.
		/// </summary>
		public void Delay(int milliseconds)
		{
			Thread.Sleep(milliseconds);
		}
		
		/// <summary>
		/// Reset this object and communications to make a quick restart.
		/// </summary>
		public bool Reset()
		{
			string buffer, retstr;
			buffer = ">" + util1.checksum("R");
			retstr = _TransactCommand(buffer);
			// Only the module is reset. Cached fields such as _DIO and the ADC settings keep their
			// values.
			if(retstr.Substring(0,1)=="A")
			{
				return true;
			}
			else
				return false;
		}
	}
}//end module
