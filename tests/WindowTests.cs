/*
 * Tests for the Skýla configuration window, driven through the same input paths the game uses.
 * ShiftE holds LeftShift around Interact. The W, Txt and Press helpers find controls on the window
 * clone by their path under the Aegis prefix. The assertions read both the widgets and the Cytenix
 * state those widgets write. The first test covers activation, chimes, a stranger's refusal, the
 * budget-bound radius, toggles, the chime arrows, reopening and a second Skýla. The second test
 * checks that input is blocked while the window is open and that it closes again. Both tests put
 * the shared static area limit, input and cursor state back in finally blocks.
 */
using System;
using GalveNor;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Chime = GalveNor.Cytenix.ChimeType;

// Job 9: the configuration window opened with Shift+E, built from the bundle's CytenixGUI.
public class WindowTests
{
    /// <summary>
    /// W joins this prefix to every control path, so each path passed to W, Txt or Press is
    /// relative to the Aegis panel.
    /// </summary>
    private const string Aegis = "AegisRoot/AegisCanvas/Aegis/";

    /// <summary>
    /// Null when no object named CytenixGUI(Clone) exists, which is how the tests assert that the
    /// window is closed. W needs the window open, because Window.Find on a null Window throws.
    /// </summary>
    private static Transform Window => GameObject.Find("CytenixGUI(Clone)")?.transform;
    private static T W<T>(string path) => Window.Find(Aegis + path).GetComponent<T>();
    private static string Txt(string path) => W<Text>(path).text;
    private static bool Press(string path) => W<Button>(path).Press();

    /// <summary>
    /// Interact without Shift activates the Skýla (as in the first test). Holding LeftShift makes
    /// the same call toggle the window.
    /// </summary>
    private static bool ShiftE(Cytenix skyla, Player player)
    {
        ZInput.SetKey(KeyCode.LeftShift, true);
        // The finally releases Shift even if Interact throws, so no later step runs with Shift
        // still held.
        try { return skyla.Interact(player, false, false); }
        finally { ZInput.SetKey(KeyCode.LeftShift, false); }
    }

    // The player applies a chime item from the inventory to the Skýla.
    private static void GiveChime(Cytenix skyla, Chime chime)
    {
        // The item is fetched back by its shared name from the prefab's ItemDrop, so the exact
        // stack that was added is the one applied.
        GameObject prefab = PerkConfig.s_chimePrefabMap[chime];
        Inventory inventory = TestWorld.Local.GetInventory();
        Assert.True(inventory.AddItem(prefab, 1));
        Assert.True(skyla.UseItem(TestWorld.Local, inventory.GetItem(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name)));
        // The message check confirms the Skýla accepted the item and did not just consume or
        // ignore it.
        Assert.StartsWith("The Skýla accepts", TestWorld.Local.m_lastMessage);
    }

    private static void CloseAndReset()
    {
        // Done is pressed only when the window exists, since Press on a closed window would throw.
        if (Window != null)
            Press("Done_Button_Panel/Done");
        // Every KeyCode is released, not only Shift, so keys held by a failed test cannot leak
        // into the next one.
        foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
            ZInput.SetKey(key, false);
        foreach (string button in new[] { "Forward", "Jump", "Attack", "Inventory" })
            ZInput.SetButton(button, false);
        ZInput.SetMouseDelta(Vector2.zero);
        InventoryGui.s_visible = Minimap.s_open = TextInput.s_visible = false;
        // One frame tick lets the game read the cleared input and window flags.
        Frame.Tick();
    }

    [Fact]
    public void ShiftEOpensTheBundleWindowAndItsControlsEditTheSkyla()
    {
        Vector3 spot = TestWorld.NewSpot();
        Cytenix skyla = TestWorld.PlaceSkyla(TestWorld.Local, spot);
        Player stranger = GameHost.SpawnPlayer(4242L, "Stranger", spot + new Vector3(1f, 0f, 0f), false);
        try
        {
            // A plain Interact activates the Skýla. The four chimes are given after that.
            Assert.True(skyla.Interact(TestWorld.Local, false, false));
            Assert.True(skyla.IsActive());
            foreach (Chime chime in new[] { Chime.CHIME_SNOW, Chime.CHIME_STORM, Chime.CHIME_FARMING, Chime.CHIME_COMFORT })
                GiveChime(skyla, chime);

            // A stranger is refused and no window opens.
            Assert.True(ShiftE(skyla, stranger));
            Assert.Equal("You are not permitted.", stranger.m_lastMessage);
            Assert.Null(Window);

            // A budget that binds: room for √((limit − other Skýlas' area)/π) = 20 m.
            float other = 0f;
            foreach (Cytenix c in Cytenix.s_localCytenixList)
                if (c != skyla && c.GetOwner() == TestWorld.Local.GetPlayerID())
                    other += Mathf.PI * c.GetRadius() * c.GetRadius();
            CytenixConfig.s_totalCytenixAreaLimit.Value = other + Mathf.PI * 400f;
            // This test calls OnRespawn after each change to the limit.
            TestWorld.Local.OnRespawn();

            // Locking and hiding the cursor first lets the test see the window unlock it and Done
            // restore it.
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            Assert.True(ShiftE(skyla, TestWorld.Local));
            Assert.NotNull(Window);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.True(Cursor.visible);
            Assert.Equal("Runic Skýla", Txt("Title"));
            Slider slider = W<Slider>("Zone/RadiusSegment/RadiusSlider");
            // Compared to 3 decimal places, since the maximum comes from a square root.
            Assert.Equal(20f, slider.maxValue, 3);
            Assert.Equal(skyla.GetRadius(), slider.value);
            foreach (Toggle toggle in Window.Find(Aegis + "Protections").GetComponentsInChildren<Toggle>())
                Assert.True(toggle.isOn, toggle.name);
            // There are eleven protection toggles, and all of them start on.
            Assert.Equal(11, Window.Find(Aegis + "Protections").GetComponentsInChildren<Toggle>().Length);
            const string status = "Zone/CytenixStatusPanel/CytenixStatus";
            Assert.Contains("Power</color>  0%", Txt(status + "Power"));
            // The expected area is formatted with no decimals, the same way the status line
            // renders GetRemainingArea.
            Assert.Contains($"Area left</color>  {LocalManager.GetRemainingArea():0} m²", Txt(status + "Area"));
            Assert.Contains("Fertility | None", Txt(status + "Chimes"));
            Assert.Contains("Fertility, Comfort +2 more", Txt(status + "Owned"));

            // The slider sets the radius, clamped to the budget.
            float half = slider.maxValue / 2f;
            slider.value = half;
            Assert.Equal(half, skyla.GetRadius());
            Assert.Equal(half.ToString("0.0") + " m", Txt("Zone/RadiusSegment/RadiusText"));
            // Asking for 1000 m clamps to the 20 m budget, which also stays within
            // MaxCytenixRadius.
            slider.value = 1000f;
            Assert.Equal(20f, skyla.GetRadius(), 3);
            Assert.True(skyla.GetRadius() <= CytenixConfig.MaxCytenixRadius());

            // A toggle writes its public setting.
            W<Toggle>("Protections/DoorToggle").isOn = false;
            // Turning off the door toggle denies only door use; the stranger can still use
            // containers, so each toggle guards its own action.
            Assert.False(Cytenix.CheckAccess(stranger, spot, Cytenix.ActionType.ACTION_USE_DOOR));
            Assert.True(Cytenix.CheckAccess(stranger, spot, Cytenix.ActionType.ACTION_USE_CONTAINER));

            // The weather arrows step through None, Snow, Storm and apply at once.
            const string weather = "StormChime/Weather/";
            // Trace: from None, Right gives Snow, Left gives None, and Left again gives Storm. The
            // list wraps, and each step changes the mode at the spot at once.
            Assert.Equal("None", Txt(weather + "bkg/Text"));
            Assert.True(Press(weather + "Right"));
            Assert.Equal("Snow", Txt(weather + "bkg/Text"));
            Assert.Equal(PerkConfig.WeatherMode.WEATHER_SNOW, Cytenix.FindWeatherMode(spot));
            Assert.StartsWith(PerkConfig.GetChimeEffect(Chime.CHIME_SNOW), Txt("StormChime/WeatherDesc"));
            Assert.True(Press(weather + "Left"));
            Assert.Equal(PerkConfig.WeatherMode.WEATHER_NONE, Cytenix.FindWeatherMode(spot));
            Assert.True(Press(weather + "Left"));
            Assert.Equal("Storm", Txt(weather + "bkg/Text"));
            Assert.Equal(PerkConfig.WeatherMode.WEATHER_STORM, Cytenix.FindWeatherMode(spot));
            Assert.Contains("Storm", Txt(status + "Chimes"));

            // Turning weather protection off clears the weather mode.
            W<Toggle>("Protections/WeatherProtectionToggle").isOn = false;
            // Clearing weather protection also resets the mode to None and updates the arrow
            // label.
            Assert.False(Cytenix.CheckWeatherProtection(spot));
            Assert.Equal(PerkConfig.WeatherMode.WEATHER_NONE, Cytenix.FindWeatherMode(spot));
            Assert.Equal("None", Txt(weather + "bkg/Text"));

            // The utility arrows start at the active chime and select the next one.
            const string utility = "UtilityChime/Weather/";
            // The utility selector starts at the active chime, Fertility. Right moves to Comfort
            // and then to None, and only the selected chime applies at the spot.
            Assert.Equal("Fertility", Txt(utility + "bkg/Text"));
            Assert.True(Press(utility + "Right"));
            Assert.Equal("Comfort", Txt(utility + "bkg/Text"));
            Assert.True(Cytenix.ChimeApplies(spot, Chime.CHIME_COMFORT));
            Assert.False(Cytenix.ChimeApplies(spot, Chime.CHIME_FARMING));
            Assert.StartsWith(PerkConfig.GetChimeEffect(Chime.CHIME_COMFORT), Txt("UtilityChime/UtilityDesc"));
            Assert.True(Press(utility + "Right"));
            Assert.Equal("None", Txt(utility + "bkg/Text"));
            Assert.False(Cytenix.ChimeApplies(spot, Chime.CHIME_COMFORT));

            // Done closes and restores the cursor.
            Assert.True(Press("Done_Button_Panel/Done"));
            Assert.Null(Window);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.False(Cursor.visible);

            // Reopened, it shows what was set; Shift+E again closes it.
            Assert.True(ShiftE(skyla, TestWorld.Local));
            Assert.False(W<Toggle>("Protections/DoorToggle").isOn);
            Assert.False(W<Toggle>("Protections/WeatherProtectionToggle").isOn);
            Assert.True(W<Toggle>("Protections/SignToggle").isOn);
            Assert.Equal(skyla.GetRadius(), W<Slider>("Zone/RadiusSegment/RadiusSlider").value);
            Assert.Equal("None", Txt(utility + "bkg/Text"));
            Assert.True(ShiftE(skyla, TestWorld.Local));
            Assert.Null(Window);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

            // A second Skýla, placed with the budget spent (radius 0) and then given 10 m of room:
            // the slider's 20 m from the first does not become its radius.
            Cytenix second = TestWorld.PlaceSkyla(TestWorld.Local, spot + new Vector3(100f, 0f, 0f));
            // Adding π·100 gives the second Skýla room for √100 = 10 m. The checks confirm the
            // slider shows max 10 and value 0, not the 20 m left over from the first window.
            CytenixConfig.s_totalCytenixAreaLimit.Value += Mathf.PI * 100f;
            TestWorld.Local.OnRespawn();
            Assert.True(ShiftE(second, TestWorld.Local));
            Assert.Equal(10f, W<Slider>("Zone/RadiusSegment/RadiusSlider").maxValue, 3);
            Assert.Equal(0f, W<Slider>("Zone/RadiusSegment/RadiusSlider").value);
            Assert.Equal(0f, second.GetRadius());
        }
        finally
        {
            // The limit is restored before CloseAndReset so later tests start from the usual
            // budget.
            CytenixConfig.s_totalCytenixAreaLimit.Value = TestWorld.AreaLimit;
            TestWorld.Local.OnRespawn();
            CloseAndReset();
            UnityEngine.Object.Destroy(stranger.gameObject);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }

    [Fact]
    public void WhileOpenInputIsBlockedAndEscapeOrAnotherGameWindowCloses()
    {
        Cytenix skyla = TestWorld.PlaceSkyla(TestWorld.Local, TestWorld.NewSpot());
        GameObject camera = new GameObject("GameCamera");
        camera.AddComponent<GameCamera>();
        // Each closer is called with true and then false: Escape pressed and released, or a game
        // window's flag set and cleared.
        var closers = new Action<bool>[]
        {
            down => ZInput.SetKey(KeyCode.Escape, down),
            open => InventoryGui.s_visible = open,
            open => Minimap.s_open = open,
            open => TextInput.s_visible = open,
        };
        try
        {
            // These buttons are held for the whole loop, so each open and close shows whether the
            // window masks them.
            foreach (string button in new[] { "Forward", "Attack", "Inventory" })
                ZInput.SetButton(button, true);
            // Jump pressed in one frame and released in the next: (down, up) as the game reads it.
            (bool, bool) PressAndRelease()
            {
                // Trace: press and tick, so GetButtonDown is true; tick again, so it must be
                // false; release and tick, so GetButtonUp is true. The tuple reports whether the
                // down edge and the up edge were each seen exactly once.
                ZInput.SetButton("Jump", true);
                Frame.Tick();
                bool down = ZInput.GetButtonDown("Jump");
                Frame.Tick();
                down &= !ZInput.GetButtonDown("Jump");
                ZInput.SetButton("Jump", false);
                Frame.Tick();
                return (down, ZInput.GetButtonUp("Jump") && !ZInput.GetButtonDown("Jump"));
            }
            foreach (Action<bool> close in closers)
            {
                // The mouse delta of (3, 4) is set before opening, so its masking to zero and its
                // return can both be checked.
                ZInput.SetMouseDelta(new Vector2(3f, 4f));
                Frame.Tick();
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
                Assert.True(ShiftE(skyla, TestWorld.Local));
                Frame.Tick();
                Assert.NotNull(Window);
                Assert.Equal(CursorLockMode.None, Cursor.lockState);
                Assert.True(Cursor.visible);
                // While the window is open, Forward, Jump, Attack and mouse movement read as idle,
                // but Inventory still passes through.
                Assert.False(ZInput.GetButton("Forward"));
                Assert.Equal((false, false), PressAndRelease());
                Assert.False(ZInput.GetButton("Attack"));
                Assert.True(ZInput.GetButton("Inventory"));
                Assert.Equal(Vector2.zero, ZInput.GetMouseDelta());

                // The tick between true and false gives the window one frame to see the closer.
                // Clearing it afterwards keeps the next pass from closing its window at once.
                close(true);
                Frame.Tick();
                close(false);
                Assert.Null(Window);
                // Once the window closes, the held buttons, the Jump edges and the mouse delta
                // read normally again, and the cursor is locked.
                Assert.True(ZInput.GetButton("Forward"));
                Assert.Equal((true, true), PressAndRelease());
                Assert.Equal(new Vector2(3f, 4f), ZInput.GetMouseDelta());
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            }
        }
        finally
        {
            CloseAndReset();
            // The GameCamera object was created only for this test, so it is destroyed here and
            // the cursor is freed.
            UnityEngine.Object.Destroy(camera);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }
}
