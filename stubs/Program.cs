// Starts one of the stand-ins: the cradle device, the dKey service or the display.
using System;
using System.Linq;

namespace Stubs {
    public class Program {
        public static void Main(string[] args) {
            switch (args.Length > 0 ? args[0] : "") {
                case "cradle":
                    CradleDevice.run(args[1], args.Length > 2 ? args[2] : "none");
                    break;
                case "service":
                    DkeyService.run(args[1], int.Parse(args[2]));
                    break;
                case "display":
                    Display.run(args[1], args.Skip(2));
                    break;
                default:
                    Console.WriteLine("Stubs.exe cradle PORT [keyId:SYSTEM|none|nopower]");
                    Console.WriteLine("Stubs.exe service KEYS_FILE HTTP_PORT");
                    Console.WriteLine("Stubs.exe display INSTALL_DIR [keyId=PIN[/newPIN] ..]");
                    break;
            }
        }
    }
}
