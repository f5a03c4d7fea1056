/*
 * Tests the profile picture chosen through the open-file dialog, whose answer Game.PickFile sets
 * beforehand. WidePng writes a 40×20 image whose only green pixels form its centred square.
 * AssertCentredSquare then proves the picture was cropped to exactly that square. The local test
 * follows the picture through a restart, a replacement and a refused file. The server test follows
 * the upload, removal and an upload still running while the page changes. Each test clears the
 * picked file in finally so later tests start without one.
 */
using System.Net;
using UnityEngine;
using Xunit;

namespace DurakRoyale.Tests;

public class PictureTests
{
    static readonly Color Green = new Color(0, 1, 0, 1);

    /// A 40×20 PNG: red on its outer quarters, green in its centred 20×20 square.
    static string WidePng()
    {
        var texture = new Texture2D(40, 20, TextureFormat.RGBA32, false);
        var pixels = new Color[40 * 20];
        // i % 40 is the column. Columns 10 to 29 are green. For example, i = 45 lies in column 5
        // and is red.
        for (int i = 0; i < pixels.Length; i++) pixels[i] = i % 40 is >= 10 and < 30 ? Green : new Color(1, 0, 0, 1);
        texture.SetPixels(pixels);
        string path = Path.Combine(Directory.CreateTempSubdirectory("durak-pic-").FullName, "wide.png");
        File.WriteAllBytes(path, texture.EncodeToPNG());
        return path;
    }

    /// The player's picture: the centred square of the chosen image.
    static void AssertCentredSquare(Sprite sprite)
    {
        Assert.NotNull(sprite);
        // Cropping the 40×20 image to a square of side 20 from column 10 leaves only green, so any
        // other offset or size would show red.
        Assert.Equal((20, 20), (sprite.texture.width, sprite.texture.height));
        Assert.All(sprite.texture.GetPixels(), pixel => Assert.Equal(Green, pixel));
    }

    [Fact]
    public void ALocalPictureIsCroppedSquareKeptAfterARestartAndOnlyAnImage()
    {
        try
        {
            Game.PickFile(WidePng());
            var game = new Game().Offline();
            // A fresh data folder starts without a picture.
            Assert.Null(PlayerDataStore.ProfileAvatarSprite);
            game.Do("click Avatar");
            game.WaitFor("Profile picture updated");
            AssertCentredSquare(PlayerDataStore.ProfileAvatarSprite);

            var restarted = new Game(null, game.DataPath).Offline();
            Sprite restored = PlayerDataStore.ProfileAvatarSprite;
            AssertCentredSquare(restored);
            Assert.Contains("picture Avatar/Portrait", restarted.Screen);
            restarted.Do("click Avatar");
            restarted.WaitFor("Profile picture updated");
            // A Unity object compares equal to null once destroyed, so the old sprite was released
            // when replaced.
            Assert.True(restored == null, "the replaced picture was kept in memory");

            string text = Path.Combine(game.DataPath, "notes.txt");
            File.WriteAllText(text, "not an image");
            Game.PickFile(text);
            restarted.Do("click Avatar");
            restarted.WaitFor("Choose a PNG or JPG image.");
            // A file that is not an image is refused, and the current picture stays.
            AssertCentredSquare(PlayerDataStore.ProfileAvatarSprite);
        }
        finally { Game.PickFile(""); }
    }

    [Fact]
    public void AnAccountPictureIsUploadedAndRemovedOnTheServer()
    {
        using var server = new Server();
        var alice = server.Login("alice", "alice123");
        try
        {
            Game.PickFile(WidePng());
            var game = new Game(server).SignIn("alice", "alice123");
            game.Do("click Avatar");
            game.WaitFor("Profile picture updated");
            AssertCentredSquare(PlayerDataStore.ProfileAvatarSprite);
            // An account's picture is kept on the server and not written to the local save folder.
            Assert.False(File.Exists(Path.Combine(game.DataPath, "ProfileAvatar.png")), "the account's picture went into the local save");

            var response = alice.Send(HttpMethod.Get, "/api/player/profile-picture");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // LoadImage resizes the 2×2 texture to the image it reads.
            var uploaded = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            Assert.True(uploaded.LoadImage(response.Content.ReadAsByteArrayAsync().Result));
            AssertCentredSquare(Sprite.Create(uploaded, new Rect(0, 0, uploaded.width, uploaded.height), new Vector2(.5f, .5f)));

            game.Do("click SettingsButton", "click REMOVE PROFILE PICTURE");
            game.WaitFor("Profile picture removed");
            Assert.Equal(HttpStatusCode.NotFound, alice.Send(HttpMethod.Get, "/api/player/profile-picture").StatusCode);
            // After removal the server answers 404 for the picture and the profile holds an empty
            // picture id.
            Assert.Equal("", alice.Get("/api/player/profile").GetProperty("profilePictureId").GetString());
            Assert.Null(PlayerDataStore.ProfileAvatarSprite);

            // The picker is clicked directly and the shop is opened through Session.Execute. This
            // skips the wait for pending requests in Do, so the page changes while the upload is
            // still running.
            UnityEngine.Object.FindAnyObjectByType<ProfileAvatarPicker>().OnPointerClick(new UnityEngine.EventSystems.PointerEventData { button = UnityEngine.EventSystems.PointerEventData.InputButton.Left });
            game.Session.Execute("click SHOP"); // leaving the home page while the picture uploads
            game.Do("click BACK", "click Avatar");
            game.WaitFor("Profile picture updated");
        }
        finally { Game.PickFile(""); }
    }
}
