/*
 * Builds simple coloured figure sprites for mobiles and registers a modal GUI layer.
 * PlaceholderAvatar draws and caches one 20x40 sprite per body and netId pair; ModalLayer
 * registers once and routes input blocking and drawing to the criminal confirmation and hotkey
 * conflict prompts.
 */
using UnityEngine;
using UOClone.Shared;

namespace UOClone.Client;

internal static class PlaceholderAvatar
{
	private static readonly System.Collections.Generic.Dictionary<ulong, Sprite> Cache = new System.Collections.Generic.Dictionary<ulong, Sprite>();

	public static Sprite Get(uint netId, byte body)
	{
		// Body in the upper 32 bits and netId in the lower keeps every pair distinct.
		ulong key = ((ulong)body << 32) | netId;
		if (Cache.TryGetValue(key, out var sprite))
		{
			return sprite;
		}
		// Body 1 is a fixed green; other hues are the fractional part of netId times 0.618034,
		// e.g. netId 2 gives 0.236.
		Color color = ((body == 1) ? new Color(0.38f, 0.55f, 0.22f) : Color.HSVToRGB((float)netId * 0.618034f % 1f, 0.75f, 0.9f));
		Texture2D texture = new Texture2D(20, 40, TextureFormat.RGBA32, mipChain: false)
		{
			filterMode = FilterMode.Point
		};
		Color32[] pixels = new Color32[800];
		// Rows count up from the texture's bottom: legs are rows 0-11, torso 12-29, head 30-39.
		for (int i = 0; i < 40; i++)
		{
			for (int j = 0; j < 20; j++)
			{
				bool head = i >= 30 && j >= 6 && j < 14;
				bool torso = i >= 12 && i < 30 && j >= 4 && j < 16;
				bool legs = i < 12 && ((j >= 5 && j < 9) || (j >= 11 && j < 15));
				pixels[i * 20 + j] = ((head || torso || legs) ? (Color32)color : new Color32(0, 0, 0, 0));
			}
		}
		texture.SetPixels32(pixels);
		texture.Apply(false, false);
		// Pivot at bottom centre, one pixel per world unit.
		sprite = Sprite.Create(texture, new Rect(0f, 0f, 20f, 40f), new Vector2(0.5f, 0f), 1f);
		Cache[key] = sprite;
		return sprite;
	}
}
public static class ModalLayer
{
	private static bool _registered;

	public static void EnsureRegistered()
	{
		if (!_registered)
		{
			_registered = true;
			GuiWindows.RegisterLayer("modal", Covers, Draw, false, true);
		}
	}

	private static bool Covers(Vector2 point)
	{
		return CriminalConfirm.Covers(point) || HotkeyConflictPrompt.Capturing;
	}

	private static void Draw()
	{
		UISettings.BeginScaledGui();
		GuiWindows.LayerGate("modal", Event.current);
		CriminalConfirm.Draw(Event.current);
		HotkeyConflictPrompt.Draw(Event.current);
	}
}
