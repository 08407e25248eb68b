/*
 * Watches two GPIO inputs, 115 and 116, from a background thread and turns their levels into key
 * down and key up events. The constructor sets both pins as inputs and starts the polling loop,
 * which reads them every 50 ms. A press is reported once, when either pin reads low and a second
 * read confirms it. A release is reported when both pins read high again. Handlers run on the
 * polling thread, and stopListen ends the loop.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace ScannerKey
{
    public class ScanKey
    {
        [DllImport("GpioApi.dll", EntryPoint = "GpioSetInput")]
        public static extern bool GpioSetInput(int nGpio);
        [DllImport("GpioApi.dll", EntryPoint = "GpioGetLevel")]
        public static extern bool GpioGetLevel(int nGpio, ref int pLevel);

        /// <summary>
        /// Combined handler lists behind the two events, shared between subscribers and the polling
        /// thread.
        /// </summary>
        ScanneKeyUp scannerKeyUp;
        ScanneKeyDown scannerKeyDown;

        public delegate void ScanneKeyUp(object sender, EventArgs e);
        public event ScanneKeyUp OnScannerUp
        {
            // Synchronized locks on the instance, so concurrent add and remove calls cannot drop
            // each other's handler.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { scannerKeyUp = scannerKeyUp + value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { scannerKeyUp = scannerKeyUp - value; }
        }

        public delegate void ScanneKeyDown(object sender, EventArgs e);
        public event ScanneKeyDown OnScannerDown
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { scannerKeyDown = scannerKeyDown + value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { scannerKeyDown = scannerKeyDown - value; }
        }

        ThreadStart scannerThreadDelegateListen;
        Thread scannerThreadListen;
        /// <summary>
        /// Written by stopListen and read by the polling loop on its next pass.
        /// </summary>
        bool isExit;

        public ScanKey()
        {
            // Polling starts during construction, so a press that happens before a handler is
            // added produces no event for it.
            startKeyListen();
        }

        private void startKeyListen()
        {
            bool setInput1 = GpioSetInput(115);
            bool setInput2 = GpioSetInput(116);
            // If setting either pin fails, no thread starts and neither event is ever raised.
            if (setInput1 && setInput2)
            {
                scannerThreadDelegateListen = new ThreadStart(ListenScnKeyListen);
                scannerThreadListen = new Thread(scannerThreadDelegateListen);
                // A background thread does not keep the process alive on exit.
                scannerThreadListen.IsBackground = true;
                scannerThreadListen.Start();
            }

        }

        private void ListenScnKeyListen()
        {
            bool isDown = false;

            while (true)
            {
                // Sleeping before the exit check means a stop is noticed within about 50 ms.
                Thread.Sleep(50);
                if (isExit)
                {
                    return;
                }

                int value1 = -1;
                int value2 = -1;
                bool getLevel1 = GpioGetLevel(115, ref value1);
                bool getLevel2 = GpioGetLevel(116, ref value2);
                if (getLevel1 && getLevel2)
                {
                    // A low level on either pin counts as pressed.
                    if (value1 == 0 || value2 == 0)
                    {
                        // Debounce: after 20 ms both pins must read the same as before, so 0,1
                        // then 0,1 raises down, while 0,1 then 1,1 waits for the next pass.
                        Thread.Sleep(20);
                        int reValue1 = -1;
                        int reValue2 = -1;
                        bool getReLevel1 = GpioGetLevel(115, ref reValue1);
                        bool getReLevel2 = GpioGetLevel(116, ref reValue2);
                        if (getReLevel1 && getReLevel2)
                        {
                            if (value1 == reValue1 && value2 == reValue2)
                            {
                                // isDown limits a held key to one down event.
                                if (!isDown)
                                {
                                    // The local copy keeps a handler removed after the null check
                                    // from being called as null.
                                    ScanneKeyDown downHandler = scannerKeyDown;
                                    if (downHandler != null)
                                    {
                                        downHandler(this, new EventArgs());
                                    }
                                    isDown = true;
                                }
                            }
                        }
                    }
                    // Release needs both pins high on the first read, has no debounce and only
                    // follows a reported press.
                    if (value1 == 1 && value2 == 1)
                    {
                        if (isDown)
                        {
                            ScanneKeyUp upHandler = scannerKeyUp;
                            if (upHandler != null)
                            {
                                upHandler(this, new EventArgs());
                            }
                            isDown = false;
                        }
                    }
                }
            }

        }

        public void stopListen()
        {
            isExit = true;
            if (scannerThreadListen != null)
            {
                scannerThreadListen.Abort();
            }
        }


    }
}
