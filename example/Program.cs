using System;
using ScannerKey;

namespace ScannerKeyExample
{
    class Program
    {
        static void Main()
        {
            ScanKey scanKey = new ScanKey();
            scanKey.OnScannerDown += (sender, e) => Console.WriteLine("Scanner down");
            scanKey.OnScannerUp += (sender, e) => Console.WriteLine("Scanner up");
            // Enter, or the end of the input, stops listening.
            Console.ReadLine();
            scanKey.stopListen();
        }
    }
}
