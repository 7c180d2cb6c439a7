/*
 * Signature SetDevice uses to re-run itself on the UI thread.
 */
using System;
using System.IO.Ports;

namespace ET1120 {
    partial class Main {
        private delegate void SetDeviceDelegate(SerialPort port, byte addr, int nmod, String model, String rev);
    }
}
