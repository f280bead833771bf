namespace QuareVo {
  // A published launcher release, read from the same update JSON as OnlineUpdate.
  sealed class SoltanorRemoteRelease {
    /// <summary>
    /// Fields start as empty strings rather than null until assigned.
    /// </summary>
    public string Version = "";
    public string Notes = "";
    public string Sha256 = "";
    public string DownloadUrl = "";
  }
}
