using System;

namespace EvviRix
{
    public interface IInterProcessConnection : IDisposable
    {
        /// <summary>
        /// The underlying OS handle, exposed as an int.
        /// </summary>
        int NativeHandle { get; }

        void Connect();
        void Close();

        string Read();
        byte[] ReadBytes();

        void Write(string text);
        void WriteBytes(byte[] bytes);

        InterProcessConnectionState GetState();
    }
}
