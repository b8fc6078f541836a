/*
 * Tracks which players are on duty for three police agencies and keeps a count per agency plus a
 * combined count. Clients send registerOnDuty to go on or off duty, and RegisterOfficerOnDuty
 * records the player and agency in Onduty, adjusts AgencyOndutyCount, answers the player with
 * nui:notifyStatus and broadcasts the agency's new count with nui:updateOnlineCount.
 * OnPlayerDropped removes a leaving player's entry and lowers the counts, and
 * GetCurrentOndutyStats sends all four counts to the client that asked. Settings are read from
 * config/config.ini into static fields on Shared.Main when this resource starts. The Discord
 * permission flag among them decides whether ace permissions gate going on duty and whether
 * joining players trigger role checks.
 */
using CitizenFX.Core;
using CitizenFX.Core.Native;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

namespace Server
{
    /// <summary>
    /// One instance lives for the life of the resource, so the two dictionaries below hold the
    /// server-wide duty state shared by every handler.
    /// </summary>
    public class Main : BaseScript
    {
        /// <summary>
        /// Set to false on the first playerJoining event, so the Discord bot setup event fires at
        /// most once per resource start.
        /// </summary>
        bool initialSetup = true;

        /// <summary>
        /// Maps each on-duty player to the agency string they registered with. A player has at most
        /// one entry, because RegisterOfficerOnDuty returns early for a player already present
        /// before it reaches any Add.
        /// </summary>
        Dictionary<Player, string> Onduty = new Dictionary<Player, string>();
        /// <summary>
        /// Values are dynamic boxed ints, so the += and -= on them resolve at runtime. "ALL" is
        /// raised and lowered together with an agency's count on every path below, so it stays the
        /// sum of the three agency counts.
        /// </summary>
        Dictionary<string, dynamic> AgencyOndutyCount = new Dictionary<string, dynamic> {
            { "LSPD", 0 },
            {"BCSO", 0 },
            {"SAHP", 0 },
            {"ALL", 0 }
        };

        public Main()
        {
            // The Player argument is bound from the event's source by the FromSource attribute on
            // the handler, so a client cannot pick another player.
            EventHandlers.Add("registerOnDuty", new Action<bool, string, Player>(RegisterOfficerOnDuty));
            EventHandlers.Add("nui:getCurrentOnline", new Action<Player>(GetCurrentOndutyStats));
            // onServerResourceStart fires for every resource that starts, which is why
            // SetConfigValues compares the name first.
            EventHandlers["onServerResourceStart"] += new Action<string>(SetConfigValues);
            // Used for the one-time Discord bot setup and for the per-player Discord role check.
            EventHandlers["playerJoining"] += new Action<string, string>(PlayerJoinedCheckSetup);
            // Needed so a disconnecting officer is taken out of Onduty and the counts.
            EventHandlers["playerDropped"] += new Action<Player, string>(OnPlayerDropped);
        }

        /// <summary>
        /// Runs once for this resource's own start and fills the static settings on Shared.Main,
        /// which the other handlers read.
        /// </summary>
        private void SetConfigValues(string resourceName)
        {
            // Ignores start events of other resources so the config is not reloaded for each of
            // them.
            if (API.GetCurrentResourceName() != resourceName) return;

            // Every lookup below passes a default that is used when the key is absent, so a
            // partial config.ini still yields a value for each field.
            Config.Reader.iniconfig inireader = new Config.Reader.iniconfig(resourceName, "config/config.ini");
            Shared.Main.ResourceLableColor += inireader.GetStringValue("ChatColors", "ResourceLableColor", "LightRed").Trim('"');
            // Trim('"') strips quotes around values written as quoted strings in the ini file.
            Shared.Main.SuccessfulToggleColor = inireader.GetStringValue("ChatColors", "SuccessfulToggleColor", "LightGreen").Trim('"');
            Shared.Main.ErrorColor = inireader.GetStringValue("ChatColors", "ErrorColor", "DarkRed").Trim('"');
            Shared.Main.OndutyTitleColor = inireader.GetStringValue("HudTextColors", "OndutyTextColor", "white").Trim('"');
            Shared.Main.cityPoliceTextColor = inireader.GetStringValue("HudTextColors", "CityPolice_HudTextColor", "white").Trim('"');
            Shared.Main.countyPoliceTextColor = inireader.GetStringValue("HudTextColors", "CountySheriff_HudTextColor", "white").Trim('"');
            Shared.Main.statePoliceTextColor = inireader.GetStringValue("HudTextColors", "StatePolice_HudTextColor", "white").Trim('"');
            // Both flags default to off, so without the Options section no badges are shown and
            // duty is not gated by permissions.
            Shared.Main.showBadges = inireader.GetBoolValue("Options", "ShowBadges", false);
            Shared.Main.discordPermissions = inireader.GetBoolValue("Options", "EnableDiscordPermissions", false);
            // Department names are upper-cased after lookup, so a value written as lspd is stored
            // as LSPD.
            Shared.Main.cityPoliceName = inireader.GetStringValue("Department", "CityPoliceName", "LSPD").ToUpper().Trim('"');
            Shared.Main.countyPoliceName = inireader.GetStringValue("Department", "CountySheriffName", "BCSO").ToUpper().Trim('"');
            Shared.Main.statePoliceName = inireader.GetStringValue("Department", "StatePoliceName", "SAHP").ToUpper().Trim('"');
        }

        /// <summary>
        /// Builds an object shaped as { LSPD: { count }, BCSO: { count }, SAHP: { count }, ALL: {
        /// count } } from the current counts and sends it only to the requesting client.
        /// </summary>
        private void GetCurrentOndutyStats([FromSource] Player client)
        {
            // The ExpandoObject is used through IDictionary so keys can be added by string, while
            // each nested ExpandoObject gets its count member through dynamic member assignment.
            IDictionary<string, dynamic> onlineCounts = new ExpandoObject();
            onlineCounts.Add("LSPD", new ExpandoObject());
            onlineCounts.Add("BCSO", new ExpandoObject());
            onlineCounts.Add("SAHP", new ExpandoObject());
            onlineCounts.Add("ALL", new ExpandoObject());

            onlineCounts["LSPD"].count = AgencyOndutyCount["LSPD"];
            onlineCounts["BCSO"].count = AgencyOndutyCount["BCSO"];
            onlineCounts["SAHP"].count = AgencyOndutyCount["SAHP"];
            onlineCounts["ALL"].count = AgencyOndutyCount["ALL"];

            // The counts are copied into the ExpandoObjects above rather than sending the
            // dictionary itself.
            TriggerClientEvent(client, "nui:fillOnlineData", onlineCounts);
        }

        /// <summary>
        /// The first join after the resource starts triggers the Discord bot setup if Discord
        /// permissions are enabled. Every join, including that first one, then asks for a role
        /// check when the flag is on.
        /// </summary>
        private void PlayerJoinedCheckSetup([FromSource] string client, string oldTempID)
        {
            if (initialSetup)
            {
                if (Shared.Main.discordPermissions)
                {
                    TriggerEvent("aod:SetupDiscordBot");
                }
                initialSetup = false;
            }

            if (Shared.Main.discordPermissions)
            {
                // Returns the player's identifier of the discord type, which begins with the
                // prefix "discord:".
                string identifier = API.GetPlayerIdentifierByType(client, "discord:");
                // Guards Substring below, which would throw on a string shorter than the prefix. A
                // player without a Discord identifier gets no role check.
                if (string.IsNullOrEmpty(identifier) || identifier.Length < 8) return;
                // Drops the eight-character "discord:" prefix, so "discord:123" becomes "123"
                // before it is passed to aod:CheckUserRole.
                identifier = identifier.Substring(8);
                TriggerEvent("aod:CheckUserRole", identifier);
            }
        }

        /// <summary>
        /// Finds the dropped player among Onduty's keys, lowers that agency's count and the
        /// combined count, and broadcasts the agency's new count to all clients.
        /// </summary>
        private void OnPlayerDropped([FromSource] Player droppedPlayer, string reason)
        {
            foreach (Player ActiveUser in Onduty.Keys)
            {
                if (droppedPlayer == ActiveUser)
                {
                    // The stored agency has quotes stripped before matching, so a value saved as
                    // "\"LSPD\"" still hits the LSPD case.
                    string agency = Onduty[ActiveUser].Trim('"');
                    switch (agency)
                    {
                        case "LSPD":
                            Debug.WriteLine($"Subtracted {ActiveUser.Name} from {agency}'s ActiveCount!");
                            // With ALL lowered at the same time, ALL stays equal to the sum of the
                            // three agency counts.
                            AgencyOndutyCount[agency] -= 1;
                            AgencyOndutyCount["ALL"] -= 1;
                            // TriggerClientEvent without a player argument reaches every client,
                            // so all HUDs show the new count.
                            TriggerClientEvent("nui:updateOnlineCount", AgencyOndutyCount[agency], agency);
                            break;
                        case "BCSO":
                            Debug.WriteLine($"Subtracted {ActiveUser.Name} from {agency}'s ActiveCount!");
                            AgencyOndutyCount[agency] -= 1;
                            AgencyOndutyCount["ALL"] -= 1;
                            TriggerClientEvent("nui:updateOnlineCount", AgencyOndutyCount[agency], agency);
                            break;
                        case "SAHP":
                            Debug.WriteLine($"Subtracted {ActiveUser.Name} from {agency}'s ActiveCount!");
                            AgencyOndutyCount[agency] -= 1;
                            AgencyOndutyCount["ALL"] -= 1;
                            TriggerClientEvent("nui:updateOnlineCount", AgencyOndutyCount[agency], agency);
                            break;
                        default:
                            break;
                    }

                    // Removing inside the foreach is followed at once by break, so the enumerator
                    // is never advanced over the changed dictionary.
                    Onduty.Remove(droppedPlayer);
                    break;
                }
            }
        }

        /// <summary>
        /// Handles both directions. Going on duty first records the player in Onduty when the
        /// agency is allowed, and going off duty removes the entry. The switch afterwards adjusts
        /// the counts and sends the notifications.
        /// </summary>
        private void RegisterOfficerOnDuty(bool isOnDuty, string agency, [FromSource] Player ActivePlayer)
        {
            // The server-side handle string is what IsPlayerAceAllowed takes to identify the
            // player.
            string player = ActivePlayer.Handle;
            // A player already on duty keeps that agency and is only told the status again.
            if (Onduty.TryGetValue(ActivePlayer, out string onDutyAgency) && isOnDuty)
            {
                TriggerClientEvent(ActivePlayer, "nui:notifyStatus", "employed", onDutyAgency);
                return;
            }
            // When on duty is requested, the player is added to Onduty before the switch. That is
            // safe from duplicate-key errors because the early return above already handled
            // players who are present.
            if (isOnDuty)
            {
                // With Discord permissions on, each agency needs its matching ace permission:
                // police.city for LSPD, police.county for BCSO and police.state for SAHP.
                if (Shared.Main.discordPermissions)
                {
                    if (API.IsPlayerAceAllowed(player, "police.city") && agency == "LSPD")
                    {
                        Onduty.Add(ActivePlayer, agency);
                    }
                    else if (API.IsPlayerAceAllowed(player, "police.county") && agency == "BCSO")
                    {
                        Onduty.Add(ActivePlayer, agency);
                    }
                    else if (API.IsPlayerAceAllowed(player, "police.state") && agency == "SAHP")
                    {
                        Onduty.Add(ActivePlayer, agency);
                    }
                    else
                    {
                        // A refused request is turned into the off-duty path. For example, BCSO
                        // without police.county reaches the BCSO case with isOnDuty false, fails
                        // the same ace check there, and is only told "unemployed", with no count
                        // changed.
                        isOnDuty = false;
                    }
                }
                else
                {
                    // Without Discord permissions any of the three agency names is accepted. Any
                    // other name adds nothing and falls to the switch's default, so the player
                    // gets no reply.
                    if (agency == "LSPD")
                    {
                        Onduty.Add(ActivePlayer, agency);
                    }
                    else if (agency == "BCSO")
                    {
                        Onduty.Add(ActivePlayer, agency);
                    }
                    else if (agency == "SAHP")
                    {
                        Onduty.Add(ActivePlayer, agency);
                    }
                }

            }
            else
            {
                // Off duty lowers the counts of the agency the player is stored under. A player
                // who is not on duty is only told "unemployed".
                if (onDutyAgency == null)
                {
                    TriggerClientEvent(ActivePlayer, "nui:notifyStatus", "unemployed", agency);
                    return;
                }
                // The agency stored at registration replaces the one in the request, so the counts
                // lowered are those of the agency the player actually joined.
                agency = onDutyAgency;
                Onduty.Remove(ActivePlayer);
            }

            // Each case runs the same steps with its own ace permission: on duty raises the
            // counts, notifies "employed" and broadcasts, while off duty lowers them, notifies
            // "unemployed" and broadcasts.
            switch (agency)
            {
                case "LSPD":
                    if (isOnDuty)
                    {
                        if (Shared.Main.discordPermissions)
                        {
                            // This repeats the ace check that gated the Add above, so a player
                            // added under LSPD passes it here as well.
                            if (API.IsPlayerAceAllowed(player, "police.city"))
                            {
                                AgencyOndutyCount[agency] += 1;
                                AgencyOndutyCount["ALL"] += 1;
                                TriggerClientEvent(ActivePlayer, "nui:notifyStatus", "employed", agency);
                                // The notification goes to this player, while the count update
                                // goes to every client.
                                TriggerClientEvent("nui:updateOnlineCount", AgencyOndutyCount[agency], agency);
                            }
                            else
                            {
                                TriggerClientEvent(ActivePlayer, "nui:notifyStatus", "unemployed", agency);
                            }
                        }
                        else
                        {
                            AgencyOndutyCount[agency] += 1;
                            AgencyOndutyCount["ALL"] += 1;
                            TriggerClientEvent(ActivePlayer, "nui:notifyStatus", "employed", agency);
                            TriggerClientEvent("nui:updateOnlineCount", AgencyOndutyCount[agency], agency);
                        }

                    }
                    else
                    {
                        // With Discord permissions on, leaving duty lowers the counts only while
                        // the player still holds the agency's ace permission. Either way the
                        // player has already been removed from Onduty.
                        if (Shared.Main.discordPermissions)
                        {
                            if (API.IsPlayerAceAllowed(player, "police.city"))
                            {
                                AgencyOndutyCount[agency] -= 1;
                                AgencyOndutyCount["ALL"] -= 1;
                                TriggerClientEvent(ActivePlayer, "nui:notifyStatus", "unemployed", agency);
                                TriggerClientEvent("nui:updateOnlineCount", AgencyOndutyCount[agency], agency);
                            }
                            else
                            {
                                TriggerClientEvent(ActivePlayer, "nui:notifyStatus", "unemployed", agency);
                            }
                        }
                        else
                        {
                            AgencyOndutyCount[agency] -= 1;
                            AgencyOndutyCount["ALL"] -= 1;
                            TriggerClientEvent(ActivePlayer, "nui:notifyStatus", "unemployed", agency);
                            TriggerClientEvent("nui:updateOnlineCount", AgencyOndutyCount[agency], agency);
                        }
                    }

                    break;
                // Same logic as the LSPD case, with police.county as the permission.
                case "BCSO":
                    if (isOnDuty)
                    {
                        if (Shared.Main.discordPermissions)
                        {
                            if (API.IsPlayerAceAllowed(player, "police.county"))
                            {
                                AgencyOndutyCount[agency] += 1;
                                AgencyOndutyCount["ALL"] += 1;
                                TriggerClientEvent(ActivePlayer, "nui:notifyStatus", "employed", agency);
                                TriggerClientEvent("nui:updateOnlineCount", AgencyOndutyCount[agency], agency);
                            }
                            else
                            {
                                TriggerClientEvent(ActivePlayer, "nui:notifyStatus", "unemployed", agency);
                            }
                        }
                        else
                        {
                            AgencyOndutyCount[agency] += 1;
                            AgencyOndutyCount["ALL"] += 1;
                            TriggerClientEvent(ActivePlayer, "nui:notifyStatus", "employed", agency);
                            TriggerClientEvent("nui:updateOnlineCount", AgencyOndutyCount[agency], agency);
                        }

                    }
                    else
                    {
                        if (Shared.Main.discordPermissions)
                        {
                            if (API.IsPlayerAceAllowed(player, "police.county"))
                            {
                                AgencyOndutyCount[agency] -= 1;
                                AgencyOndutyCount["ALL"] -= 1;
                                TriggerClientEvent(ActivePlayer, "nui:notifyStatus", "unemployed", agency);
                                TriggerClientEvent("nui:updateOnlineCount", AgencyOndutyCount[agency], agency);
                            }
                            else
                            {
                                TriggerClientEvent(ActivePlayer, "nui:notifyStatus", "unemployed", agency);
                            }
                        }
                        else
                        {
                            AgencyOndutyCount[agency] -= 1;
                            AgencyOndutyCount["ALL"] -= 1;
                            TriggerClientEvent(ActivePlayer, "nui:notifyStatus", "unemployed", agency);
                            TriggerClientEvent("nui:updateOnlineCount", AgencyOndutyCount[agency], agency);
                        }
                    }

                    break;
                // Same logic as the LSPD case, with police.state as the permission.
                case "SAHP":
                    if (isOnDuty)
                    {
                        if (Shared.Main.discordPermissions)
                        {
                            if (API.IsPlayerAceAllowed(player, "police.state"))
                            {
                                AgencyOndutyCount[agency] += 1;
                                AgencyOndutyCount["ALL"] += 1;
                                TriggerClientEvent(ActivePlayer, "nui:notifyStatus", "employed", agency);
                                TriggerClientEvent("nui:updateOnlineCount", AgencyOndutyCount[agency], agency);
                            }
                            else
                            {
                                TriggerClientEvent(ActivePlayer, "nui:notifyStatus", "unemployed", agency);
                            }
                        }
                        else
                        {
                            AgencyOndutyCount[agency] += 1;
                            AgencyOndutyCount["ALL"] += 1;
                            TriggerClientEvent(ActivePlayer, "nui:notifyStatus", "employed", agency);
                            TriggerClientEvent("nui:updateOnlineCount", AgencyOndutyCount[agency], agency);
                        }

                    }
                    else
                    {
                        if (Shared.Main.discordPermissions)
                        {
                            if (API.IsPlayerAceAllowed(player, "police.state"))
                            {
                                AgencyOndutyCount[agency] -= 1;
                                AgencyOndutyCount["ALL"] -= 1;
                                TriggerClientEvent(ActivePlayer, "nui:notifyStatus", "unemployed", agency);
                                TriggerClientEvent("nui:updateOnlineCount", AgencyOndutyCount[agency], agency);
                            }
                            else
                            {
                                // Reached both by a refused on-duty request for SAHP and by an
                                // off-duty request from a player without police.state.
                                Debug.WriteLine("Made it to else branch for server event to be triggered");
                                TriggerClientEvent(ActivePlayer, "nui:notifyStatus", "unemployed", agency);
                            }
                        }
                        else
                        {
                            AgencyOndutyCount[agency] -= 1;
                            AgencyOndutyCount["ALL"] -= 1;
                            TriggerClientEvent(ActivePlayer, "nui:notifyStatus", "unemployed", agency);
                            TriggerClientEvent("nui:updateOnlineCount", AgencyOndutyCount[agency], agency);
                        }


                    }

                    break;
                // Unknown agency names change nothing and send no notification.
                default:
                    break;
            }
        }



    }
}
