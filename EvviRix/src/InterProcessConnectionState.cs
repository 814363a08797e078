namespace EvviRix
{
  /// <summary>
  /// State of one end of a service pipe, kept in a PipeHandle.
  /// </summary>
  public enum InterProcessConnectionState
  {
    NotSet = 0
  }
}
