using System.Collections.Generic;
using System.IO;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UOClone.Client;
using UOClone.Server;
using UOClone.Shared;
using UOClone.Tests.UOData;
using Xunit;

namespace UOClone.Tests.Client;

/// <summary>What the client reads at its start (key bindings, macros, the shard, the interface
/// settings) and what it saves for the next one; each body runs as a fresh start.</summary>
public class SettingsTests
{
    [Fact]
    public void KeyBindingsAreReadAtStartAndEveryHotkeyClashIsFound()
    {
        if (FreshStart.Phase == null)
        {
            using var dir = new TempDir();
            FreshStart.Run(this, nameof(KeyBindingsAreReadAtStartAndEveryHotkeyClashIsFound), "first", dir.Path);
            FreshStart.Run(this, nameof(KeyBindingsAreReadAtStartAndEveryHotkeyClashIsFound), "again", dir.Path);
            return;
        }
        if (FreshStart.Phase == "again")
        {
            Assert.Equal(Key.W, KeyBindings.Get(GameAction.MoveUp));
            Assert.Equal(Key.M, KeyBindings.Get(GameAction.ToggleMinimap));
            Assert.Equal(Key.F3, KeyBindings.Get(GameAction.ToggleKeyBindings));
            Assert.False(SpellHotkeys.Get(SpellId.Fireball).IsBound);
            Assert.Equal((new SpellChord(Key.K, alt: true), default(SpellChord)), (Macros.Get(Macros.BuiltInAllKill).Chord, Macros.Get(Macros.BuiltInUseLast).Chord));
            return;
        }
        File.WriteAllLines(KeyBindings.FileName, new[] { "# mine", "MoveUp = Q", "NoSuchAction = F", "ToggleMinimap = NotAKey", "ToggleKeyBindings = F1" });
        Assert.Equal(Key.Q, KeyBindings.Get(GameAction.MoveUp));
        Assert.Equal(Key.M, KeyBindings.Get(GameAction.ToggleMinimap));
        // A file from before Help took F1 moves the bindings window off it.
        Assert.Equal(Key.F3, KeyBindings.Get(GameAction.ToggleKeyBindings));

        // Q is now Move up's and the use-last macro's. A key action fires whatever modifiers are
        // held, so it takes Ctrl+Q from a spell too; the plain-Q macro does not.
        Assert.Equal("\"Move up (north-west)\" and \"Use last item\"",
            HotkeyRegistry.Names(HotkeyRegistry.Conflicts(GameAction.ToggleMinimap, Key.Q)));
        Assert.Equal("\"Move up (north-west)\"",
            HotkeyRegistry.Names(HotkeyRegistry.Conflicts(SpellId.Fireball, new SpellChord(Key.Q, ctrl: true))));
        Assert.Empty(HotkeyRegistry.Conflicts(SpellId.Fireball, new SpellChord(Key.E, shift: true)));
        // Two modifiers, only ever read as held, share a key.
        Assert.Empty(HotkeyRegistry.Conflicts(GameAction.WalkModifier, Key.LeftShift));

        // Chords on keys an action holds are dropped: Shift+P (the paperdoll's P) and the macro's Q.
        SpellHotkeys.Set(SpellId.Fireball, new SpellChord(Key.P, shift: true));
        Macros.SetChord(Macros.BuiltInAllKill, new SpellChord(Key.K, alt: true));
        Assert.Equal(2, HotkeyRegistry.UnbindChordsClashingWithActions());
        Assert.False(SpellHotkeys.Get(SpellId.Fireball).IsBound || Macros.Get(Macros.BuiltInUseLast).Chord.IsBound);

        // A default comes back only while nothing else holds it.
        KeyBindings.Set(GameAction.ToggleMinimap, Key.W);
        Assert.Equal("\"Minimap\"", HotkeyRegistry.TryResetToDefault(GameAction.MoveUp));
        Assert.Equal(Key.Q, KeyBindings.Get(GameAction.MoveUp));
        KeyBindings.Set(GameAction.ToggleMinimap, Key.M);
        Assert.Null(HotkeyRegistry.TryResetToDefault(GameAction.MoveUp));
        Assert.Equal(Key.W, KeyBindings.Get(GameAction.MoveUp));
    }

    [Fact]
    public void MacrosAreReadAtStartAndRunStepByStep()
    {
        if (FreshStart.Phase == null)
        {
            using var dir = new TempDir();
            FreshStart.Run(this, nameof(MacrosAreReadAtStartAndRunStepByStep), "run", dir.Path);
            return;
        }
        File.WriteAllLines(Macros.FileName, new[]
        {
            "0|W,False,False,False|Say:x|Renamed",
            "1005|K,False,True,False|UseSkill:Hiding;Shout;Say:all guard|Guard up",
            "1006|L,False,False,False|Nothing|Empty",
        });
        // A built-in takes only its key from the file; a step that does not parse is left out,
        // and a macro left with no steps is not loaded.
        Assert.Equal(("Use last item", new SpellChord(Key.W)), (Macros.Get(Macros.BuiltInUseLast).Name, Macros.Get(Macros.BuiltInUseLast).Chord));
        Assert.Equal(new[] { "UseSkill:Hiding", "Say:all guard" }, Macros.Get(1005).Steps.ConvertAll(s => s.Serialize()));
        Assert.Null(Macros.Get(1006));

        EngineLoop.RunInitializers(RuntimeInitializeLoadType.BeforeSceneLoad, typeof(LoginUI).Assembly);
        var host = new GameObject("net").AddComponent<NetworkManager>();
        host.playerPrefab = EngineLoop.CreatePrefab("player");
        host.playerPrefab.AddComponent<NetworkIdentity>();
        host.StartHost();
        var got = new List<(string what, float at)>();
        NetworkServer.RegisterHandler<UseSkillMsg>((_, m) => got.Add(($"skill {(SkillName)m.skill}", Time.time)));
        NetworkServer.RegisterHandler<ChatSayMsg>((_, m) => got.Add(($"say {m.text}", Time.time)));
        MacroRunner.Run(Macros.Get(1005));
        for (int i = 0; i < 20; i++)
        {
            MacroRunner.Tick();
            EngineLoop.Frame(0.05f);
        }
        Assert.Equal(new[] { "skill Hiding", "say all guard" }, got.ConvertAll(g => g.what));
        Assert.True(got[1].at - got[0].at > 0.19f);
        Assert.False(MacroRunner.Running);
    }

    [Fact]
    public void ShardComesFromTheCommandLineElseFromShardTxt()
    {
        if (FreshStart.Phase == null)
        {
            using var dir = new TempDir();
            FreshStart.Run(this, nameof(ShardComesFromTheCommandLineElseFromShardTxt), "arg", dir.Path, "-shard", "play.example:2600");
            FreshStart.Run(this, nameof(ShardComesFromTheCommandLineElseFromShardTxt), "file", dir.Path);
            return;
        }
        // Only the first address line counts, even with a port that is none; directives are read
        // whichever way the address came.
        File.WriteAllText(ShardConfig.FileName, "# where to play\nuohost 1\nshard.example:70000\nsecond.example:9\n");
        if (FreshStart.Phase == "arg")
            Assert.Equal(("play.example", (ushort)2600, "-shard argument"), (ShardConfig.Host, ShardConfig.Port, ShardConfig.Source));
        else
            Assert.Equal(("shard.example", ShardConfig.DefaultPort, Path.GetFullPath(ShardConfig.FileName)), (ShardConfig.Host, ShardConfig.Port, ShardConfig.Source));
        Assert.True(ShardConfig.DevTools);
    }

    [Fact]
    public void InterfaceSettingsAreSavedAndReadBack()
    {
        if (FreshStart.Phase == null)
        {
            using var dir = new TempDir();
            FreshStart.Run(this, nameof(InterfaceSettingsAreSavedAndReadBack), "save", dir.Path);
            FreshStart.Run(this, nameof(InterfaceSettingsAreSavedAndReadBack), "read", dir.Path);
            return;
        }
        if (FreshStart.Phase == "save")
        {
            UISettings.Scale = 3f;
            UISettings.AlwaysRun = true;
            UISettings.GameZoom.Value = 731.4f;
            UISettings.SetSkillFavorite(12, true);
            UISettings.SetSkillFavorite(3, true);
            UISettings.RememberedAccount = "bob";
            UISettings.ChatRect = new Rect(5f, 6f, 300f, 150f);
            return;
        }
        // Each value comes back as it was kept: the scale held to its range, the zoom whole.
        Assert.Equal(UISettings.MaxScale, UISettings.Scale);
        Assert.True(UISettings.AlwaysRun);
        Assert.Equal(731f, UISettings.GameZoom.Value);
        Assert.True(UISettings.IsSkillFavorite(3) && UISettings.IsSkillFavorite(12) && !UISettings.IsSkillFavorite(4));
        Assert.Equal("bob", UISettings.RememberedAccount);
        Assert.Equal(new Rect(5f, 6f, 300f, 150f), UISettings.ChatRect);
    }
}
