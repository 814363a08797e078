namespace EvviRix
{
    public interface IChannelManager
    {
        /// <summary>
        /// Must be called before Listen or HandleRequest.
        /// </summary>
        void Initialize(object eventlog);
        void Stop();

        string HandleRequest(string request);

        bool Listen { set; get; }
        void WakeUp();
        void RemoveServerChannel(object param);
    }
}
