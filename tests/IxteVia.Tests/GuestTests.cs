using System.Net;
using System.Text;

namespace IxteVia.Tests;

public class GuestTests
{
    [Fact]
    public async Task GuestJoinsWithTheCodeFollowsTheDiscussionAndWrites()
    {
        var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        // await using disposes the host when the test ends. GuestKeys is given null instead of a
        // file path.
        await using var host = GuestHost.Start(0, "Ann", "Guest", ["Claude"], folder, new GuestKeys(null), "127.0.0.1");
        (string Name, string Text)? sent = null;
        host.Sent += (name, text) => { sent = (name, text); return true; };
        var uploaded = false;
        host.Uploaded += (_, _, _) => uploaded = true;
        // Redirects are not followed, so the 303 from a good join is seen directly. Cookies are
        // not stored, so the session cookie is copied by hand into each later request.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
            { BaseAddress = new Uri(host.Address) };
        // This code is always wrong: it is the real code plus one, kept below a million and
        // zero-padded to six digits. For example, 000042 becomes 000043 and 999999 becomes 000000.
        var wrong = ((int.Parse(host.Code) + 1) % 1_000_000).ToString("D6");
        Task<HttpResponseMessage> Join(string code) => http.PostAsync("/join",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["name"] = "Bob", ["code"] = code }));

        Assert.Contains("That code isn", await (await Join(wrong)).Content.ReadAsStringAsync());
        var joined = await Join(host.Code);
        Assert.Equal(HttpStatusCode.SeeOther, joined.StatusCode);
        // Only the name=value part before the first ';' is kept, which drops attributes such as
        // Path.
        var cookie = joined.Headers.GetValues("Set-Cookie").Single().Split(';')[0];
        // Five more wrong codes follow the first one, six in all. After that even the right code
        // is refused, so a correct guess does not lift the lockout.
        for (var i = 0; i < 5; i++) await Join(wrong);
        Assert.Contains("Too many wrong codes", await (await Join(host.Code)).Content.ReadAsStringAsync());

        HttpRequestMessage Request(HttpMethod method, string path, HttpContent? content = null)
        {
            var r = new HttpRequestMessage(method, path) { Content = content };
            r.Headers.Add("Cookie", cookie);
            r.Headers.Add("X-Symposium", "1");
            return r;
        }
        // ResponseHeadersRead makes SendAsync return once the headers arrive, without waiting for
        // the open-ended event stream to finish.
        var events = await http.SendAsync(Request(HttpMethod.Get, "/events"), HttpCompletionOption.ResponseHeadersRead);
        using var stream = new StreamReader(await events.Content.ReadAsStreamAsync());
        Assert.Contains("\"type\":\"reset\"", await stream.ReadLineAsync());
        host.Add(ChatMessage.Now("Claude", "Hello <b>Bob</b>", MessageKind.Agent));
        string? line;
        // Lines are skipped until one holds an add event. Its "data: " prefix is cut off before
        // the JSON is parsed, and the html field must show the message's markup escaped.
        while ((line = await stream.ReadLineAsync()) != null && !line.Contains("\"type\":\"add\"")) { }
        var html = System.Text.Json.JsonDocument.Parse(line!["data: ".Length..]).RootElement.GetProperty("html").GetString();
        Assert.Contains("Hello &lt;b&gt;Bob", html);
        Assert.Equal(["Bob"], host.Here);

        var send = await http.SendAsync(Request(HttpMethod.Post, "/send", new StringContent("{\"text\":\"Hi all\"}")));
        // The Sent handler returns true, and the reply reports queued false. The handler received
        // the joined guest's name and the text exactly.
        Assert.Contains("\"queued\":false", await send.Content.ReadAsStringAsync());
        Assert.Equal(("Bob", "Hi all"), sent);

        // The bytes are plain ASCII text while the name claims .png. The reply explains the
        // mismatch, and the Uploaded handler never runs.
        var upload = Request(HttpMethod.Post, "/upload", new ByteArrayContent(Encoding.ASCII.GetBytes("not a picture")));
        upload.Headers.Add("X-File-Name", "photo.png");
        Assert.Contains("what its name says", await (await http.SendAsync(upload)).Content.ReadAsStringAsync());
        Assert.False(uploaded);
    }

    [Fact]
    public void AKeysFileHoldingNonStringsStartsEmpty()
    {
        var file = Path.Combine(ScratchProfile.NewFolder(), "guest-keys.json");
        // keys holds a number next to a string, and names maps to a number. The whole file is then
        // read as having no keys, not even "abc".
        File.WriteAllText(file, "{\"keys\":[1,\"abc\"],\"names\":{\"abc\":2}}");
        Assert.Empty(new GuestKeys(file).Keys);
    }

    [Fact]
    public void OnlyTheHomeNetworkIsLetIn()
    {
        // Addresses from the public documentation ranges are refused, as is null. Loopback,
        // 192.168.x.x and an IPv4-mapped 10.x address are let in, so mapped IPv6 forms are judged
        // by their IPv4 part.
        Assert.False(GuestPage.HomeNetwork(IPAddress.Parse("203.0.113.7")));
        Assert.False(GuestPage.HomeNetwork(IPAddress.Parse("2001:db8::1")));
        Assert.False(GuestPage.HomeNetwork(null));
        Assert.True(GuestPage.HomeNetwork(IPAddress.Loopback));
        Assert.True(GuestPage.HomeNetwork(IPAddress.Parse("192.168.1.20")));
        Assert.True(GuestPage.HomeNetwork(IPAddress.Parse("::ffff:10.0.0.5")));
    }
}
