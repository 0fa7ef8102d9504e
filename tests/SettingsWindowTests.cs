/*
 * Opens the settings window from the console on the crafting page and checks its rows against the
 * settings behind them. Toggles write their values at once, the forge maximum field is
 * interactable only while the cap is on, and a button opens the automation window, which outlives
 * the settings window. Original values are written back and every window is closed in finally, so
 * a failure leaves no state behind.
 */
using System.Linq;
using CyriBex.Core;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using Xunit;

public class SettingsWindowTests : World
{
    /// <summary>
    /// Finds the one transform named after the key anywhere in the window, then the first T under
    /// it. Single throws on none or on several.
    /// </summary>
    private static T Control<T>(KitWindow window, string key) where T : Component =>
        window.GetComponentsInChildren<Transform>().Single(t => t.name == key).GetComponentInChildren<T>();

    [Fact]
    public void CraftingPageRowsWriteTheirSettingsAndItsButtonOpensAutomation()
    {
        var doors = (Setting<bool>)Settings.Find("crafting.auto_doors");
        var cap = (Setting<bool>)Settings.Find("crafting.forge_cap");
        bool doorsBefore = doors.Value, capBefore = cap.Value;
        // An unknown page name prints a usage line that lists the page ids, crafting among them.
        Console.instance.TryRunCommand("mw.settings nope");
        Assert.StartsWith("usage: mw.settings <", Console.instance.m_output.Last());
        Assert.Contains("crafting", Console.instance.m_output.Last());
        Console.instance.TryRunCommand("mw.settings crafting");
        try
        {
            Assert.True(SettingsWindow.IsOpen);
            Assert.True(WindowInput.AnyWindowOpen);
            KitWindow window = Object.FindObjectsOfType<KitWindow>().Single();
            string[] texts = window.GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text).ToArray();
            // Every row that carries a setting must show its label somewhere in the window.
            foreach (var row in Settings.Pages.First(p => p.Id == "crafting").Rows.Where(r => r.Setting != null))
                Assert.Contains(row.Label, texts);

            Control<KitToggle>(window, "auto_doors").Click();
            Assert.Equal(!doorsBefore, doors.Value);
            Control<KitToggle>(window, "auto_doors").Click();
            Assert.Equal(doorsBefore, doors.Value);

            var maximum = Control<TMP_InputField>(window, "forge_max_quality");
            // The field is interactable exactly when the cap is on, both before and after the
            // toggle.
            Assert.Equal(cap.Value, maximum.IsInteractable());
            Control<KitToggle>(window, "forge_cap").Click();
            Assert.Equal(cap.Value, maximum.IsInteractable());
            Assert.NotEqual(capBefore, cap.Value);

            Control<KitButton>(window, "automation_panel").Click();
            KitWindow automation = Object.FindObjectsOfType<KitWindow>().Single(w => w != window);
            Assert.Contains(automation.GetComponentsInChildren<TextMeshProUGUI>(), t => t.text == "Automation");

            SettingsWindow.Close();
            Assert.False(SettingsWindow.IsOpen);
            // Closing settings leaves the automation window open, so a window still counts as
            // open.
            Assert.True(automation != null && WindowInput.AnyWindowOpen);
            Assert.Empty(Host.Errors);
        }
        finally
        {
            SettingsWindow.Write(doors, doorsBefore ? "true" : "false");
            SettingsWindow.Write(cap, capBefore ? "true" : "false");
            foreach (var window in Object.FindObjectsOfType<KitWindow>()) window.Close();
        }
    }
}
