/*
 * Self-update against the stand-in server, whose offers cannot carry the update key's signature.
 */
public class UpdateTests : Base
{
    [Fact]
    public void UnsignedBadlySignedAndNotNewerOffersAreRefusedAndLogged()
    {
        Settings.Current.Server = H.Server;
        string offer = Path.Combine(H.Updates, "streamer.json");
        File.Copy(Path.Combine(H.Bin, "DalneLio.exe"), Path.Combine(H.Updates, "streamer.exe"), true);
        int Lines(string s) => H.LogText(Settings.Dir).Split('\n').Count(l => l.Contains(s));
        // Counts the refusal lines already in the log, so each pass must add exactly one more
        // whatever earlier runs logged.
        int n = Lines("update: nothing taken");
        try
        {
            // Three offers in turn: an empty signature, a 384-byte signature, and a version equal
            // to the running one, which is not newer.
            foreach (var (version, sig) in new[] { ("9.0.0", ""), ("9.0.0", Convert.ToBase64String(new byte[384])), (SysInfo.Version, "c2ln") })
            {
                File.WriteAllText(offer, JsonSerializer.Serialize(new { version, sig }));
                // Wait blocks until the check finishes, so its log line exists before counting.
                SelfUpdate.Check().Wait();
                Assert.Equal(++n, Lines("update: nothing taken"));
            }
        }
        finally { File.Delete(offer); }
    }
}
