/*
 * Simulates an external shutter for tests: opening or closing blocks the caller for LatencyMs,
 * shows a moving status during that wait, then sets the final status and open flag. Status and
 * open flag are separate fields, so during a move GetStatus reports motion while IsShutterOpen
 * still reports the previous position.
 */
using System;
using System.Threading;
using static Jallavia.Hardware.ZalneTia.ZalneTiaCoreScannerTableMotor;

namespace Jallavia.Hardware.ZalneTia.Test
{
    public class MockExternalShutter : IExternalShutter, IDisposable
    {
        /// <summary>
        /// Until the first open or close call, GetStatus returns this cast value.
        /// </summary>
        private zalnetia.ShutterStatus _statusToSend = unchecked((zalnetia.ShutterStatus)(-999));
        private bool _isOpen = false;
        
        // You can configure the delay to simulate slow hardware response
        public int LatencyMs { get; set; } = 1500;

        public zalnetia.ReturnCode OpenShutter()
        {
            // Set before the sleep so that another thread polling GetStatus sees Opening during
            // the delay.
            _statusToSend = zalnetia.ShutterStatus.Opening;
            
            // Simulating mechanical delay
            Thread.Sleep(LatencyMs); 

            // The open flag changes only after the delay, together with the final status.
            _isOpen = true;
            _statusToSend = zalnetia.ShutterStatus.Open;
            return zalnetia.ReturnCode.NoError;
        }

        public zalnetia.ReturnCode CloseShutter()
        {
            _statusToSend = zalnetia.ShutterStatus.Closing;

            // Simulating mechanical delay
            Thread.Sleep(LatencyMs);

            _isOpen = false;
            _statusToSend = zalnetia.ShutterStatus.Closed;
            return zalnetia.ReturnCode.NoError;
        }

        public zalnetia.ReturnCode IsShutterOpen(ref bool isOpen)
        {
            // Reports only the settled position, never the moving states.
            isOpen = _isOpen; 
            return zalnetia.ReturnCode.NoError;
        }

        public zalnetia.ShutterStatus GetStatus() => _statusToSend;

        public string GetId() => "MOCK_SHUTTER_001";
        
        /// <summary>
        /// Holds no resources, so there is nothing to release.
        /// </summary>
        public void Dispose() { }
    }
}
