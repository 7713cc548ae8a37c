using System;
using System.Linq;

namespace torneTec.Common.DSSecureInit.Example
{
    /// <summary>
    /// Usage: REGNIL STRING... Initialises the service with the strings, prints each read and
    /// sends the strings on as message parameters.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            int iRegnil = int.Parse(args[0]);
            string[] strings = args.Skip(1).ToArray();
            using (DSCSecureInit4 service = new DSCSecureInit4())
            {
                service.DS4656(strings, iRegnil);
                service.DS9835();
                Console.WriteLine("DS2679: " + service.DS2679(0));
                Console.WriteLine("DS1943: " + service.DS1943(0));
                Console.WriteLine("DS3574: " + service.DS3574(0));
                Console.WriteLine("DS5901: " + service.DS5901());
                Console.WriteLine("DS0133: " + service.DS0133());
                Console.WriteLine("DS0815: " + service.DS0815());
                service.DS4711(false);
                service.DS2958(0, strings, strings.Length, 0, 0, "example", "example", false);
            }
        }
    }
}
