/*
 * Exercises HubClient's sign-in, pairing, service, alert, delivery, stream and receipt calls
 * against one Hub that every test shares. Each test makes its own account through SignedIn, so
 * service and alert counts start empty per test. Helpers chain: Created builds and saves a service
 * from a template, Ring posts an event for that service's key straight to the hub and reads the
 * newest alert back, and Until polls for effects that arrive later. Refusals are caught as
 * WebException and read through HubClient.Status, Reason and BetaFull.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web.Script.Serialization;
using SirenDesktop;
using SirenHub;
using Xunit;

// Every job that talks to the hub, through HubClient against the stand-in hub in stubs/.
public class HubTests
{
    /// <summary>
    /// Started runs once in the static initializer, so Seats, Codes and Receipts live on one hub
    /// for the whole class.
    /// </summary>
    static readonly Hub Hub = Started();
    /// <summary>
    /// Seed for unique phone numbers. Interlocked.Increment makes parallel tests get distinct
    /// values: the first call yields 1001, giving phone "09121001".
    /// </summary>
    static int phones = 1000;

    static Hub Started() { var hub = new Hub(); hub.Start(18765); return hub; }

    // A fresh account per test, signed in the way the app does it.
    static Config SignedIn()
    {
        var phone = "0912" + Interlocked.Increment(ref phones);
        // The hub keeps the sign-in code it issued in Codes under the phone, so the next line can
        // finish sign-in without any outside channel.
        HubClient.StartSignIn(Hub.Url, phone);
        // This Config gets a trailing slash while the other configs here don't, so HubClient calls
        // run with both URL forms.
        return new Config { Url = Hub.Url + "/", Token = HubClient.FinishSignIn(Hub.Url, phone, Hub.Codes[phone]) };
    }

    static Service Created(Config config, string template)
    {
        // First throws if no template has that Id. Start yields an unsaved service, and Save
        // returns the stored copy whose Id the tests use afterwards.
        var service = HubClient.Templates(config).First(t => t.Id == template).Start();
        service.Set("target.url", "https://example.org");
        return HubClient.Save(config, service);
    }

    static Alert Ring(Config config, Service service, object deliver = null)
    {
        // A null deliver serializes as JSON null. Passing a dictionary instead attaches delivery
        // details, which is what makes CanDeliver true in DeliveryIsPlannedThenOrdered.
        var body = new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "key", service.Key }, { "title", "Down" }, { "deliver", deliver } });
        // The event is posted without a token, so the service key alone ties it to the account.
        using (var web = new WebClient()) web.UploadString(Hub.Url + "/v1/events", body);
        // Taking First relies on Recent listing the newest alert first.
        return HubClient.Recent(config).First();
    }

    static void Until(Func<bool> done)
    {
        // Polls at most 100 times, 100 ms apart (about 10 s). The final assert checks once more,
        // so a success that lands after the last sleep still passes.
        for (var i = 0; i < 100 && !done(); i++) Thread.Sleep(100);
        Assert.True(done());
    }

    /// <summary>
    /// Assert.Throws needs the exact WebException type. A subclass would fail the test.
    /// </summary>
    static WebException Refused(Action call) => Assert.Throws<WebException>(call);

    [Fact]
    public void SignInReadsTheAccountAndSignOutEndsTheToken()
    {
        var config = SignedIn();
        var account = HubClient.Account(config);
        Assert.StartsWith("0912", account.Phone);
        Assert.True(account.Owner);
        Assert.Equal(0, account.Used);
        Assert.Equal(Hub.Limit, account.Limit);
        HubClient.SignOut(config);
        // Once signed out, the same token is refused with 401.
        Assert.Equal(401, HubClient.Status(Refused(() => HubClient.Account(config))));
    }

    [Fact]
    public void SignInRefusalsCarryTheirReason()
    {
        // A wrong code for a phone that never started sign-in gets 403 without the beta-full mark.
        var wrong = Refused(() => HubClient.FinishSignIn(Hub.Url, "09120000000", "000000"));
        Assert.Equal(403, HubClient.Status(wrong));
        Assert.False(HubClient.BetaFull(wrong));
        var invalid = Refused(() => HubClient.StartSignIn(Hub.Url, "call me"));
        Assert.Equal(400, HubClient.Status(invalid));
        Assert.Equal("phone number is not valid", HubClient.Reason(invalid));
        // Seats is shared hub state. At 0, a new phone is refused as beta-full, and the finally
        // block puts back 100 so other tests can still sign in.
        Hub.Seats = 0;
        try { Assert.True(HubClient.BetaFull(Refused(() => HubClient.StartSignIn(Hub.Url, "09990000000")))); }
        finally { Hub.Seats = 100; }
        // Nothing answers on port 1, so there is no HTTP response and Status reports 0.
        Assert.Equal(0, HubClient.Status(Refused(() => HubClient.Account(new Config { Url = "http://127.0.0.1:1", Token = "x" }))));
    }

    [Fact]
    public void PairingGivesAnotherDeviceItsOwnToken()
    {
        var config = SignedIn();
        var (code, expires) = HubClient.Pair(config);
        Assert.Equal(600, expires);
        // The claimed token belongs to a non-owner device. The second claim of the same code is
        // refused with 403, so a code works once.
        var paired = new Config { Url = Hub.Url, Token = HubClient.Claim(Hub.Url, code) };
        Assert.False(HubClient.Account(paired).Owner);
        Assert.Equal(403, HubClient.Status(Refused(() => HubClient.Claim(Hub.Url, code))));
    }

    [Fact]
    public void UntilTextFollowsTheLanguage()
    {
        // UntilText renders plan_until by Say.Language: day, short month and year in English, and
        // Persian digits in year/month/day order under fa. Without plan_until it gives an empty
        // string.
        var account = Account.From(new Dictionary<string, object> { { "plan_until", 1798113600 } });
        try
        {
            Say.Language = "en";
            Assert.Equal("24 Dec 2026", account.UntilText());
            Say.Language = "fa";
            Assert.Equal("۱۴۰۵/۱۰/۰۳", account.UntilText());
        }
        finally { Say.Language = "fa"; }
        Assert.Equal("", Account.From(new Dictionary<string, object>()).UntilText());
    }

    [Fact]
    public void ServicesAreCreatedListedChangedAndDeleted()
    {
        var config = SignedIn();
        Assert.Equal(3, HubClient.Templates(config).Count);
        Assert.Equal("1", HubClient.TermsVersion);
        var site = Created(config, "site");
        // The site template gives this kind, type and style, and Url comes from the target.url
        // field set in Created.
        Assert.Equal(("monitor", "http", "alarm", "https://example.org"), (site.Kind, site.Type, site.Style, site.Url));
        site.Name = "Renamed";
        HubClient.Save(config, site);
        Assert.Equal("Renamed", HubClient.Services(config).Single().Name);
        HubClient.Delete(config, site.Id);
        Assert.Empty(HubClient.Services(config));
        // A second delete of the same Id finds nothing and gets 404.
        Assert.Equal(404, HubClient.Status(Refused(() => HubClient.Delete(config, site.Id))));
    }

    [Fact]
    public void ServicesPastTheLimitAreRefused()
    {
        var config = SignedIn();
        for (var i = 0; i < Hub.Limit; i++) Created(config, "webhook");
        // Once Hub.Limit services exist, the next save is refused with 402.
        Assert.Equal(402, HubClient.Status(Refused(() => Created(config, "webhook"))));
    }

    [Fact]
    public void TestRingAndConnectReachTheService()
    {
        var config = SignedIn();
        var shop = Created(config, "shop");
        Assert.False(shop.Connected);
        HubClient.TestRing(config, shop.Id);
        Assert.Equal(shop.Id, HubClient.Recent(config).Single().SourceId);
        // Opening the connect URL directly, with no client, is enough to mark the service
        // connected.
        using (var web = new WebClient()) web.DownloadString(HubClient.ConnectUrl(config, shop.Id));
        Assert.True(HubClient.Services(config).Single().Connected);
        Assert.Equal(404, HubClient.Status(Refused(() => HubClient.TestRing(config, shop.Id + 1000))));
    }

    [Fact]
    public void AnswersChangeTheAlertOnTheHub()
    {
        var config = SignedIn();
        var alert = Ring(config, Created(config, "webhook"));
        Assert.Equal("ringing", alert.State);
        var client = new HubClient(config);
        client.Answer(alert.Id, "snooze", 10);
        // The answer reaches the hub later, hence polling rather than an immediate check.
        Until(() => HubClient.Recent(config).Single().State == "snoozed");
        client.Answer(alert.Id, "done");
        Until(() => HubClient.Recent(config).Single().State == "done");
    }

    [Fact]
    public void DeliveryIsPlannedThenOrdered()
    {
        var config = SignedIn();
        var service = Created(config, "webhook");
        var alert = Ring(config, service, new Dictionary<string, object> { { "embark_id", "E-7" }, { "messages", new[] { "Leave at the door" } } });
        Assert.True(alert.CanDeliver);
        var plan = HubClient.DeliverPlan(config, alert.Id);
        Assert.Equal((true, "E-7"), ((bool)plan["ok"], (string)plan["embark_id"]));
        HubClient.Deliver(config, alert.Id);
        var plain = Ring(config, service);
        // An alert rung without deliver data has a plan with ok false, and ordering it fails with
        // 409 and this reason.
        Assert.False((bool)HubClient.DeliverPlan(config, plain.Id)["ok"]);
        var refused = Refused(() => HubClient.Deliver(config, plain.Id));
        Assert.Equal((409, "this alert has nothing to deliver"), (HubClient.Status(refused), HubClient.Reason(refused)));
    }

    [Fact]
    public void TheStreamSaysHelloThenBringsNewAlerts()
    {
        var config = SignedIn();
        var service = Created(config, "webhook");
        var open = Ring(config, service);
        HashSet<long> hello = null;
        Alert received = null;
        var client = new HubClient(config);
        client.Hello += ids => hello = ids;
        client.Received += alert => received = alert;
        client.Start();
        Until(() => hello != null);
        // Hello carries the Ids of alerts already open when the stream starts, here only the one
        // rung before Start.
        Assert.Equal(new[] { open.Id }, hello);
        var alert = Ring(config, service);
        Until(() => received != null);
        Assert.Equal((alert.Id, "Down", "ringing"), (received.Id, received.Title, received.State));
        client.Reconnect(new Config());
    }

    [Fact]
    public void ReceiptsReachTheHubForRealAlertsOnly()
    {
        var config = SignedIn();
        var alert = Ring(config, Created(config, "webhook"));
        // The negative Id and the empty-token config test the two cases that must not reach the
        // hub. Only the shown receipt should arrive.
        Receipts.Send(config, new Alert { Id = -alert.Id }, "received");
        Receipts.Send(new Config { Token = "" }, alert, "received");
        Receipts.Send(config, alert, "shown");
        Until(() => Hub.Receipts.Contains(alert.Id + " shown"));
        // Gives any stray received receipt time to arrive before its absence is asserted.
        Thread.Sleep(300);
        Assert.DoesNotContain(alert.Id + " received", Hub.Receipts);
    }
}
