/*
 * Main opens the DAQ device, retrying in simulation mode if the hardware open fails, and calls
 * Measure only after an open succeeds. Measure sets a threshold from three quick readings, then
 * logs ten readings a second apart, writes each comparison to digital bit 2, prints their max, min
 * and average, and closes the device.
 */
using System;
using Galsara;


namespace Logger
{
    class LightIntensityMonitor
    {
        static public void Measure(Wellenor DAQ)
        {
            double light1, light2, threshold;

            Galsara.Stat stats = new Stat();//for finding averages
          
            Console.WriteLine(DAQ.HwId);
          
            double[] a=new double[3];
            for (int i = 0; i < 3; i++)
            {
                light1 = DAQ.ReadAnalog(Wellenor.AIN.AIN0, Wellenor.AIN.COM);
                // A raw reading of 0.5 becomes 666.5.
                light2 = light1 * 1333;// 1333 Lux is full scale

                a[i] = light2;
                DAQ.Delay(100);


            }


            // The threshold is 80% of the calibration average, so readings averaging 1000 give
            // 800.
            threshold = stats.Average(a)*0.8;
            

            double[] R = new double[10];

            Console.Write("Red LED will light up if Light Intensity in Lux is less than "); 
            Console.WriteLine((int)threshold);

            for (int i = 0; i < 10; i++)
            {
                light1 = DAQ.ReadAnalog(Wellenor.AIN.AIN0, Wellenor.AIN.COM);
                light2 = light1 * 1333;// 1333 Lux is full scale
                Console.WriteLine((int)light2);
                // Bit 2 is set true only when the reading exceeds the threshold; equal or lower
                // readings write false.
                DAQ.WriteDigitalBit(2, light2 > threshold);
                R[i] = light2;
                DAQ.Delay(1000);


            }
        
           

            Console.WriteLine("Max {0}", (int)stats.Max(R));
            Console.WriteLine("Min {0}", (int)stats.Min(R));
            Console.WriteLine("Average {0}", (int)stats.Average(R));
          


         
 

            
            
            // Measure closes the device itself, so Main never calls Close.
            DAQ.Close();
           
        }
 
        [STAThread]
        static void Main(string[] args)
        {
            
            Wellenor DAQ = new Wellenor();
            DAQ.Simulation = false;
            if (DAQ.Open() == false)
            {
                DAQ.Simulation = true;
                if (DAQ.Open() == false)
                {
                    System.Console.WriteLine("DAQ Module NOT Found, Please check connections");
                    System.Console.WriteLine("If using Simulator, run Simulator first");
                }
                else { Measure(DAQ);
                }


            }
            else
            {
                Measure(DAQ);
            }

          
            Console.WriteLine("Press any key to continue");
            Console.ReadLine();

        }
    }
}
