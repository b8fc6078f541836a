using CitizenFX.Core;
using Xunit;

// The resource's settings and the host are static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests
{
    /// <summary>
    /// Each entry is the target, the event name and the comma-joined arguments; a server event has
    /// a null target and so starts with a space.
    /// </summary>
    readonly List<string> sent = new List<string>();
    /// <summary>
    /// Ann has a discord identifier and Bob has none, which is what separates them in the
    /// role-check test.
    /// </summary>
    readonly Player ann = new Player("1", "Ann", "license:ab12", "discord:1234");
    readonly Player bob = new Player("2", "Bob", "license:cd34");

    // Starts the resource, as FXServer would, from a folder holding the given config.ini.
    void Start(string ini)
    {
        // A fresh folder per call keeps one test's config from leaking into the next.
        Host.ResourcePath = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(Host.ResourcePath, "config"));
        File.WriteAllText(Path.Combine(Host.ResourcePath, "config", "config.ini"), ini);
        Host.ResourceName = "police";
        // Without this, a previous test's script would also handle each event, and every send
        // would be recorded twice.
        Host.Scripts.Clear();
        Host.Aces.Clear();
        Host.Sent = (target, eventName, args) => sent.Add($"{target} {eventName} {string.Join(",", args)}");
        Host.Scripts.Add(new Server.Main());
        Host.Raise(null, "onServerResourceStart", "police");
    }

    [Fact]
    public void OwnStartLoadsSettingsAndAnotherResourcesStartIsIgnored()
    {
        // Clearing the field first proves that the value comes from this start, not from an
        // earlier test.
        Shared.Main.ResourceLableColor = null;
        // The test expects the quotes that iniconfig keeps to be removed and "lspd" to be
        // upper-cased to LSPD.
        Start("[ChatColors]\nResourceLableColor = \"Blue\"\n[Options]\nShowBadges = true\n[Department]\nCityPoliceName = \"lspd\"\n");
        Assert.Equal("Blue", Shared.Main.ResourceLableColor);
        Assert.Equal("DarkRed", Shared.Main.ErrorColor);
        Assert.True(Shared.Main.showBadges);
        Assert.False(Shared.Main.discordPermissions);
        Assert.Equal("LSPD", Shared.Main.cityPoliceName);
        Assert.Equal("BCSO", Shared.Main.countyPoliceName);

        Shared.Main.ErrorColor = "Pink";
        // Another resource's start must not reload the settings, so the changed colour has to
        // survive.
        Host.Raise(null, "onServerResourceStart", "other");
        Assert.Equal("Pink", Shared.Main.ErrorColor);
    }

    [Fact]
    public void DutyWithoutPermissionsMovesCountsForTheThreeAgenciesOnly()
    {
        Start("");
        // The string "true" reaches the handler through Convert.ChangeType, just as the bool does
        // in the tests below.
        Host.Raise(ann, "registerOnDuty", "true", "LSPD");
        // FIB is not one of the three agencies, so the expected list holds nothing for it.
        Host.Raise(bob, "registerOnDuty", "true", "FIB");
        // Going off duty without having been on duty gets a notice but no count broadcast.
        Host.Raise(bob, "registerOnDuty", "false", "LSPD");
        Host.Raise(ann, "registerOnDuty", "false", "LSPD");
        Assert.Equal(new[] {
            "1 nui:notifyStatus employed,LSPD", "-1 nui:updateOnlineCount 1,LSPD",
            "2 nui:notifyStatus unemployed,LSPD",
            "1 nui:notifyStatus unemployed,LSPD", "-1 nui:updateOnlineCount 0,LSPD" }, sent);
    }

    [Fact]
    public void DutyWithPermissionsNeedsTheAgencysAce()
    {
        Start("[Options]\nEnableDiscordPermissions = true\n");
        Host.Aces.Add(("1", "police.city"));
        // Bob has no grant, and Ann's police.city grant covers LSPD only, so only her LSPD request
        // is expected to succeed.
        Host.Raise(bob, "registerOnDuty", true, "LSPD");
        Host.Raise(ann, "registerOnDuty", true, "BCSO");
        Host.Raise(ann, "registerOnDuty", true, "LSPD");
        Host.Raise(bob, "registerOnDuty", false, "LSPD");
        Host.Raise(ann, "registerOnDuty", false, "LSPD");
        Assert.Equal(new[] {
            "2 nui:notifyStatus unemployed,LSPD", "1 nui:notifyStatus unemployed,BCSO",
            "1 nui:notifyStatus employed,LSPD", "-1 nui:updateOnlineCount 1,LSPD",
            "2 nui:notifyStatus unemployed,LSPD",
            "1 nui:notifyStatus unemployed,LSPD", "-1 nui:updateOnlineCount 0,LSPD" }, sent);
    }

    [Fact]
    public void CurrentOnlineGoesToTheSenderOnly()
    {
        Start("");
        Host.Raise(ann, "registerOnDuty", true, "BCSO");
        // The hook is swapped here so that the reply is checked where it is sent, after Ann's BCSO
        // sends.
        Host.Sent = (target, eventName, args) =>
        {
            Assert.Equal(("2", "nui:fillOnlineData"), (target, eventName));
            dynamic counts = args.Single();
            // One object with a count per agency plus ALL; Ann alone on BCSO gives (0, 1, 0, 1).
            Assert.Equal((0, 1, 0, 1), ((int)counts.LSPD.count, (int)counts.BCSO.count, (int)counts.SAHP.count, (int)counts.ALL.count));
            sent.Add("filled");
        };
        Host.Raise(bob, "nui:getCurrentOnline");
        Assert.Equal("filled", sent.Last());
    }

    [Fact]
    public void DroppedPlayerLeavesDuty()
    {
        Start("");
        Host.Raise(ann, "registerOnDuty", true, "SAHP");
        sent.Clear();
        // Bob was never on duty, so only Ann's drop is expected to broadcast the SAHP count of 0.
        Host.Raise(bob, "playerDropped", "quit");
        Host.Raise(ann, "playerDropped", "quit");
        // Having dropped, Ann is counted again as newly on duty.
        Host.Raise(ann, "registerOnDuty", true, "SAHP");
        Assert.Equal(new[] {
            "-1 nui:updateOnlineCount 0,SAHP",
            "1 nui:notifyStatus employed,SAHP", "-1 nui:updateOnlineCount 1,SAHP" }, sent);
    }

    [Fact]
    public void JoiningAsksForTheDiscordRoleCheckOnlyWhenEnabled()
    {
        Host.Players["1"] = ann;
        Host.Players["2"] = bob;
        Start("");
        Host.Raise(ann, "playerJoining", "65535");
        Assert.Empty(sent);

        Start("[Options]\nEnableDiscordPermissions = true\n");
        Host.Raise(ann, "playerJoining", "65535");
        Host.Raise(bob, "playerJoining", "65536");
        Host.Raise(ann, "playerJoining", "65537");
        // The expected list has one setup send, then a role check per join by Ann, with her
        // identifier's "discord:" prefix removed; Bob adds none.
        Assert.Equal(new[] { " aod:SetupDiscordBot ", " aod:CheckUserRole 1234", " aod:CheckUserRole 1234" }, sent);
    }

    [Fact]
    public void ReaderSkipsCommentsAndGivesDefaults()
    {
        Start("; ErrorColor = x\n[A]\n  key =  \"v\" \n# key = y\nyes = yes\non = True\n");
        var reader = new Config.Reader.iniconfig("police", "config/config.ini");
        Assert.Equal("\"v\"", reader.GetStringValue("A", "key", "d"));
        // A commented line is skipped even though it holds an '=' sign.
        Assert.Equal("d", reader.GetStringValue("", "; ErrorColor", "d"));
        Assert.Equal("d", reader.GetStringValue("A", "# key", "d"));
        Assert.Equal("d", reader.GetStringValue("B", "key", "d"));
        Assert.True(reader.GetBoolValue("A", "on", false));
        // bool.TryParse accepts "True" in any case but not "yes", so the default is returned.
        Assert.False(reader.GetBoolValue("A", "yes", false));
        // A missing file loads as null and reads as empty text, so every lookup gives its default.
        Assert.Equal("d", new Config.Reader.iniconfig("police", "absent.ini").GetStringValue("A", "key", "d"));
    }
}
