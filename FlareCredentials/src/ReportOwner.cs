namespace Flare.Credentials {
 /// <summary>
 /// One submitted report's owner record, as PrivateOwners stores it.
 /// </summary>
 public sealed class ReportOwner { public string sid; public string email; public string evidenceHash; public bool accepted; }
}
