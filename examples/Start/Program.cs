/*
 * Plays the game's and the mod loader's part for ShopRefresh (`host|join PORT CFG`): makes the shop's
 * objects, loads the plug-in and runs 60 frames a second, taking a command a line (see README) and
 * printing the shop's state whenever it changes.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Logging;
using Fusion;
using UnityEngine;

// Makes the shop, save, day, store and computer objects before Load, so their Instance fields are
// already set when the plug-in starts. After that, a reader thread feeds console lines to the main
// loop through a blocking queue. Every 16 ms or so, the main loop advances Time, polls the runner,
// updates the shop, applies all queued commands and prints the status line.
var runner = new NetworkRunner();
runner.StartGame(args[0] == "host", int.Parse(args[1]));
var shop = new PurchaseManager { Object = new NetworkObject { Id = new(7) }, Runner = runner };
var save = new SaveManager { money = 120 };
new CurrentDayManager { alreadySetUpDay = true };
new StoreManager();
var computer = new Computer { Interacting = true };
var plugin = new ShopRefresh { Config = new ConfigFile(args[2]), Log = new ManualLogSource("ShopRefresh") };
plugin.Load();

var lines = new BlockingCollection<string>();
new Thread(() => {
    for (string line; (line = Console.ReadLine()) != null;) lines.Add(line);
    // End of input is turned into quit, so closing stdin still unloads the plug-in and shuts the
    // runner down.
    lines.Add("quit");
}) { IsBackground = true }.Start();
var clock = Stopwatch.StartNew();
string seen = null;
while (true) {
    Thread.Sleep(16);
    // Game time follows the real clock here, whereas the tests step it by hand.
    Time.unscaledTime = (float)clock.Elapsed.TotalSeconds;
    Time.frameCount++;
    runner.Poll();
    shop.Update();
    // Every queued line is applied in the same frame. An unknown first word is ignored. A missing
    // argument or bad number throws, and only its message is printed: "money" alone fails at
    // word[1], and an empty line fails at word[0].
    while (lines.TryTake(out var line)) {
        var word = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try {
            switch (word[0]) {
                case "click": shop.TryRefresh(); break;
                case "money": save.money = int.Parse(word[1]); break;
                case "refreshes": save.refreshes = int.Parse(word[1]); break;
                case "eod": shop.eodBus.activeInHierarchy = word[1] == "on"; break;
                case "computer": computer.Interacting = word[1] == "on"; break;
                // Expects "set SECTION KEY VALUE". The indexer throws when no entry matches, and
                // the text goes through the entry's own conversion and clamping.
                case "set": plugin.Config[word[1], word[2]].SetSerializedValue(word[3]); break;
                case "quit":
                    plugin.Unload();
                    runner.Shutdown();
                    return;
            }
        } catch (Exception e) { Console.WriteLine(e.Message); }
    }
    var now = $"counter {shop.refreshesText.text} | balance ${save.money} | restocks left {save.refreshes} | restocked {shop.restocks}";
    // Prints only when some part of the line differs from the last one printed, so a quiet frame
    // prints nothing.
    if (now != seen) Console.WriteLine(seen = now);
}
