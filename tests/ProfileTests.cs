/*
 * Each test drives the game through the scripted `Game` helper, which clicks named buttons and
 * waits for screen text, and also calls `PlayerDataStore` directly. The first test buys and equips
 * items offline, then builds a second `Game` on the same data path to show the profile was written
 * to disk and read back, and finally checks the practice match's emote menu. The second test fills
 * the twelve-slot emote loadout. The third applies a server profile and shows that logging out to
 * offline play brings back the local values.
 */
using UnityEngine;
using Xunit;

namespace DurakRoyale.Tests;

public class ProfileTests
{
    [Fact]
    public void TheShopAndInventoryChangeTheLocalProfileWhichSurvivesARestart()
    {
        var game = new Game().Offline();
        // A fresh offline profile starts with 1,000 coins, so the later "COINS 750" means the two
        // successful purchases cost 250 together.
        game.Do("click SHOP", "click BuyEmote_emoji_smile");
        game.WaitFor("Big Smile unlocked!");
        game.Do("click BuyEmote_cat_grin");
        // This emote is priced in Diamonds, so the refusal spends no coins and the balance still
        // ends at 750.
        game.WaitFor("Not enough Diamonds");
        game.Do("click BuySkin_royal_sapphire");
        game.WaitFor("Royal Sapphire unlocked");
        Assert.Contains("COINS 750", game.Screen);

        game.Do("click BACK", "click INVENTORY", "click OwnedEmote_emoji_smile");
        game.WaitFor("Big Smile added to match emotes");
        // Slot 1 holds Good Game, and clicking a filled slot empties it.
        game.Do("click EmoteSlot_1");
        game.WaitFor("Good Game removed from match emotes");
        game.Do("click OwnedSkin_royal_sapphire");
        game.WaitFor("Royal Sapphire equipped");

        // A new `Game` with no server and the old `DataPath` acts as a restart, so everything
        // checked below must have been loaded from disk.
        game = new Game(null, game.DataPath).Offline();
        Assert.Contains("COINS 750", game.Screen);
        game.Do("click INVENTORY");
        // Six emotes start equipped; adding Big Smile and removing Good Game leaves the count at
        // 6.
        Assert.Contains("6 / 12 EQUIPPED", game.Screen);
        Assert.Contains("ROYAL SAPPHIRE", game.Screen);
        Assert.Contains("SELECTED", game.Screen);

        // The match's EMOTES menu offers the equipped emotes, in their slots.
        game.Do("click BACK", "click PLAY AGAINST AI", "click PRACTICE").WaitFor("button [READY]");
        game.Do("click EMOTES");
        Assert.Contains("6 / 12", game.Screen);
        Assert.Contains("button [emoji_smile]", game.Screen);
        Assert.Contains("Well Played!", game.Screen);
        Assert.DoesNotContain("Good Game!", game.Screen);

        // A second emote stays its full 2.5 s: the first one's timer does not hide it.
        game.Do("click Well Played!");
        // By the second check 3.0 s have passed since "Well Played!" but only 1.5 s since
        // "Hmm...", so the first emote's 2.5 s timer has already run out and must not clear the
        // newer one.
        game.Session.Wait(1.5);
        game.Do("click EMOTES", "click Hmm...");
        game.Session.Wait(1.5);
        Assert.Contains("PLAYER\nHmm...", game.Screen);
    }

    [Fact]
    public void TheLoadoutKeepsTwelveSlotsAndRefusesAThirteenthEmote()
    {
        new Game().Offline();
        PlayerData data = PlayerDataStore.Data;
        // The loadout list always has twelve entries; a free slot holds `string.Empty`.
        Assert.Equal(12, data.equippedEmotes.Count);
        foreach (EmoteDefinition emote in EmoteCatalog.All) data.ownedEmotes.Add(emote.id);
        // The count starts at 6 for the emotes a fresh profile already equips, and the loop stops
        // once all twelve slots are full.
        int equipped = 6;
        foreach (EmoteDefinition emote in EmoteCatalog.All)
            if (!PlayerDataStore.IsEmoteEquipped(emote.id) && equipped < 12)
                Assert.True(PlayerDataStore.TryEquipEmote(emote.id), "slot " + ++equipped);
        Assert.False(PlayerDataStore.TryEquipEmote("emoji_fire"));
        // Emptying index 3 leaves the only free slot, and the re-equip lands exactly there.
        PlayerDataStore.UnequipEmoteAt(3);
        Assert.Equal(string.Empty, data.equippedEmotes[3]);
        Assert.True(PlayerDataStore.TryEquipEmote("emoji_fire"));
        Assert.Equal("emoji_fire", data.equippedEmotes[3]);
        // Both calls report a refusal with `false`.
        Assert.False(PlayerDataStore.Buy(EmoteCatalog.ById("cat_pout")));
        Assert.False(PlayerDataStore.SelectCardSkin("crimson_velvet"));
    }

    [Fact]
    public void AServerProfileSetsTheRankFromTheServerAndIsNeverSavedLocally()
    {
        using var server = new Server();
        var game = new Game(server).SignIn("alice", "alice123");
        // The rank fields come straight from the server values, not from `xp`.
        PlayerDataStore.ApplyServerProfile(new PlayerProfileDto
        {
            username = "alice", role = "VIP", coins = 42, xp = 5000, rank = 3, rankProgressXp = 1000, rankRequiredXp = 8000,
            purchasedCosmeticIds = new[] { "gg", "cat_joy", "emerald_crown" }, equippedEmoteIds = new[] { "cat_joy" }, selectedCardSkinId = "emerald_crown"
        });
        PlayerDataStore.GetRankProgress(out int rank, out int progress, out int required);
        Assert.Equal((3, 1000, 8000), (rank, progress, required));
        // "emerald_crown" counts as an owned card skin but not as an owned emote, so `Owns` and
        // `OwnsCardSkin` are checked separately.
        Assert.True(PlayerDataStore.Owns("cat_joy") && PlayerDataStore.OwnsCardSkin("emerald_crown") && !PlayerDataStore.Owns("emerald_crown"));
        // The server lists one equipped emote, but the list is still padded to twelve.
        Assert.Equal(12, PlayerDataStore.Data.equippedEmotes.Count);
        Assert.Equal("emerald_crown", PlayerDataStore.SelectedCardSkin.id);
        // `Save` runs while the server profile is loaded; the offline values after log-out (1,000
        // coins, rank 1 at 0 of 1,000) show the server's 42 coins and rank 3 were not stored
        // locally.
        PlayerDataStore.Save();

        game.Do("click LOG OUT", "click PLAY OFFLINE");
        Assert.Equal(1000, PlayerDataStore.Data.coins);
        PlayerDataStore.GetRankProgress(out rank, out progress, out required);
        Assert.Equal((1, 0, 1000), (rank, progress, required));
    }
}
