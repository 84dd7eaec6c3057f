/*
 * Declares a disposable output that is initialized from command arguments, receives a header as an
 * id list plus a key-value map, and takes each sample's command arguments.
 */
using System;
using System.Collections.Generic;

namespace Jallavia.Hardware.Device.Devices.Output
{
    public interface IOutput : IDisposable
    {
        void Initialize(CommandArgs arguments);

        void Header(List<string> idList, Dictionary<string, string> header);

        void OnSample(CommandArgs arguments);
    }
}
