/*
 * Tries to open a Wellenor module on hardware, then in simulation, and on success pulses digital
 * bits 0 to 2 low in turn before closing it.
 */
using System;
using Galsara;

namespace Traffic
{
    class SignalBitTester
    {
        public static void Measure(Wellenor DAQ)
        {
            // Using DAQ Module
            // Switch each of the digital bits 0,1,2 off for one second, then back on
            for (int i = 0; i < 3; i++)
            {
                DAQ.WriteDigitalBit(i, false);
                DAQ.Delay(1000);
                DAQ.WriteDigitalBit(i, true);
            }

            // Measure closes the module itself, so DAQ must not be used after it returns.
            DAQ.Close(); //Close the Connection
        }
        [STAThread]
        static void Main(string[] args)
        {

            //To Use Daq//           
            Wellenor DAQ = new Wellenor();
            DAQ.Simulation = false;
            if (DAQ.Open() == true)
                Measure(DAQ);
            else
            {
                // Reached only when the hardware Open returned false, so real hardware is
                // preferred.
                DAQ.Simulation = true;
                if (DAQ.Open() == true)
                    Measure(DAQ);
                else
                {
                    Console.WriteLine("DAQ Module NOT Found, Please check connections");
                    Console.WriteLine("If using Simulator, run Simulator first");
                }

            }
            Console.WriteLine("Press any key to continue");
            // ReadLine waits for Enter, not any key.
            Console.ReadLine();
        }

    }
}
