/*
 * Draws floating name plates in a GUI layer and keeps their rectangles for hit-testing, plus a
 * network hotkey and status overlay. NameLabels clears its plate lists on each draw, then labels
 * visible mobiles, then labelled world items, then, while ShowItemNames is held, other items by
 * name. Each new plate is pushed upward off any plate already placed, so earlier plates keep their
 * spot. PlateAt and ItemPlateAt answer from the rectangles of the latest draw. NetHotkeys shows a
 * death banner and LastError, and can start a host or client from key presses or a command-line
 * flag.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UOClone.Server;
using UOClone.Shared;

namespace UOClone.Client;

public sealed class NameLabels : MonoBehaviour
{
	public static readonly Color VendorColor = new Color(0.25f, 0.85f, 0.8f);

	private GUIStyle _style;

	public const float LabelGap = 8f;

	public const int PlateFontSize = 12;

	public const float PlatePad = 1f;

	/// <summary>
	/// Mobile plates in world coordinates; later entries were drawn on top.
	/// </summary>
	private static readonly List<(MobileView, Rect)> Plates = new List<(MobileView, Rect)>();

	/// <summary>
	/// Every GUI-space backing placed this draw, used to stack new plates above overlapping ones.
	/// </summary>
	private static readonly List<Rect> _placed = new List<Rect>();

	/// <summary>
	/// Item plates in GUI coordinates, paired with their serial.
	/// </summary>
	private static readonly List<(uint, Rect)> ItemPlates = new List<(uint, Rect)>();

	private NetworkMobile _local;

	private int _guiDragFrame = -1;

	public static Color ColorOf(Notoriety n)
	{
		// Gray and any unlisted value share the same grey.
		return n switch
		{
			Notoriety.Innocent => new Color(0.4f, 0.62f, 1f), 
			Notoriety.Ally => new Color(0.35f, 0.85f, 0.35f), 
			Notoriety.Gray => new Color(0.72f, 0.72f, 0.72f), 
			Notoriety.Criminal => new Color(1f, 0.62f, 0.2f), 
			Notoriety.Enemy => new Color(1f, 0.32f, 0.28f), 
			Notoriety.Invulnerable => new Color(1f, 0.92f, 0.35f), 
			_ => new Color(0.72f, 0.72f, 0.72f), 
		};
	}

	private void Awake()
	{
		base.useGUILayout = false;
		// The cover predicate is always false, so this layer never claims the pointer.
		GuiWindows.RegisterLayer("plates", (Vector2 _) => false, DrawLayer, true, false);
	}

	private void OnDestroy()
	{
		GuiWindows.UnregisterLayer("plates");
	}

	public void DrawLayer()
	{
		if (GuiWindows.SkipRepeatedDrag(ref _guiDragFrame))
		{
			return;
		}
		UISettings.BeginScaledGui();
		if (Camera.main == null)
		{
			return;
		}
		if (_style == null)
		{
			_style = new GUIStyle(GUI.skin.label)
			{
				fontSize = PlateFontSize,
				alignment = TextAnchor.MiddleCenter,
				normal = 
				{
					textColor = UISettings.TextColor(Color.white)
				}
			};
		}
		Plates.Clear();
		ItemPlates.Clear();
		_placed.Clear();
		// Fetched on each draw so Draw can outline the local player's attack target.
		_local = ((NetworkClient.localPlayer != null) ? NetworkClient.localPlayer.GetComponent<NetworkMobile>() : null);
		foreach (MobileView view in MobileView.All)
		{
			// Skips nameless mobiles, hidden ones other than the local player, and those flagged
			// StoreyHidden.
			if (view == null || string.IsNullOrEmpty(view.Net.mobileName) || (view.Net.hidden && !view.Net.isLocalPlayer) || view.StoreyHidden)
			{
				continue;
			}
			Notoriety notoriety = (Notoriety)view.Net.notoriety;
			string label = (view.Net.dead ? (view.Net.mobileName + " (ghost)") : view.Net.mobileName);
			// Vendors use VendorColor instead of their notoriety colour; the plate sits LabelGap
			// above LabelTop.
			Draw(view.transform.position + new Vector3(0f, view.LabelTop + LabelGap, 0f), label, (view.Net.vendor != 0) ? VendorColor : ColorOf(notoriety), view.Highlighted, view);
		}
		if (WorldItemsClient.Instance == null)
		{
			return;
		}
		foreach (WorldItemData labelled in WorldItemsClient.Instance.Labelled)
		{
			if (!WorldItemsClient.Instance.IsItemVisible(labelled.serial))
			{
				continue;
			}
			Vector2 iso = MapRenderer.StandingIso(labelled.x, labelled.y, labelled.z);
			string label = (labelled.isCorpse && !labelled.looted) ? ("*" + labelled.name) : labelled.name;
			Color color = ColorOf((Notoriety)labelled.notoriety);
			// Corpses dim by state: empty 0.45, looted 0.7, otherwise full, and unlooted ones get
			// a leading asterisk. Only corpse plates pass a serial, so only they are hit-testable
			// by ItemPlateAt.
			float brightness = (labelled.isCorpse ? (labelled.empty ? 0.45f : (labelled.looted ? 0.7f : 1f)) : 1f);
			Draw(new Vector3(iso.x, iso.y + 22f, 0f), label, new Color(color.r * brightness, color.g * brightness, color.b * brightness), labelled.isCorpse && WorldItemsClient.Instance.HighlightedSerial == labelled.serial, null, labelled.isCorpse ? labelled.serial : 0u);
		}
		if (!KeyBindings.IsPressed(GameAction.ShowItemNames) || !(MapRenderer.Instance != null))
		{
			return;
		}
		foreach (WorldItemData item in WorldItemsClient.Instance.AllItems)
		{
			// Skips items carrying both a notoriety and a name, and items not visible.
			if ((item.notoriety != 0 && !string.IsNullOrEmpty(item.name)) || !WorldItemsClient.Instance.IsItemVisible(item.serial))
			{
				continue;
			}
			string label = (string.IsNullOrEmpty(item.name) ? MapRenderer.Instance.StaticName(item.graphic, (int)item.amount) : item.name);
			if (!string.IsNullOrEmpty(label))
			{
				if (item.amount > 1)
				{
					// A stack shows its count first, e.g. amount 3 gives "3 " before the name.
					label = $"{item.amount} {label}";
				}
				Vector2 iso = MapRenderer.StandingIso(item.x, item.y, item.z);
				Draw(new Vector3(iso.x, iso.y + 22f, 0f), label, new Color(0.88f, 0.83f, 0.66f), WorldItemsClient.Instance.HighlightedSerial == item.serial, null, item.serial);
			}
		}
	}

	/// <summary>
	/// GUI units are scaled to pixels and y is flipped, since GUI y grows downward and screen y
	/// upward; so the GUI bottom edge gives the world minimum.
	/// </summary>
	private static Rect GuiToWorld(Rect gui)
	{
		float scale = UISettings.Scale;
		Vector3 min = Camera.main.ScreenToWorldPoint(new Vector3(gui.xMin * scale, (float)Screen.height - gui.yMax * scale, 0f));
		Vector3 max = Camera.main.ScreenToWorldPoint(new Vector3(gui.xMax * scale, (float)Screen.height - gui.yMin * scale, 0f));
		return new Rect(min.x, min.y, max.x - min.x, max.y - min.y);
	}

	public static IReadOnlyList<Rect> PlacedPlates => _placed;

	public static MobileView PlateAt(Vector2 world)
	{
		// Walks backwards so the plate drawn last, which is on top, wins where plates overlap.
		for (int i = Plates.Count - 1; i >= 0; i--)
		{
			if (Plates[i].Item1 != null && Plates[i].Item2.Contains(world))
			{
				return Plates[i].Item1;
			}
		}
		return null;
	}

	public static uint ItemPlateAt(Vector2 guiPoint)
	{
		for (int i = ItemPlates.Count - 1; i >= 0; i--)
		{
			var (serial, rect) = ItemPlates[i];
			if (rect.Contains(guiPoint))
			{
				return serial;
			}
		}
		return 0u;
	}

	private void Draw(Vector3 world, string text, Color color, bool hovered = false, MobileView owner = null, uint itemSerial = 0u)
	{
		Vector3 screen = Camera.main.WorldToScreenPoint(world);
		// A negative z means the point is behind the camera.
		if (!(screen.z < 0f))
		{
			Vector2 gui = UISettings.ToGui(new Vector2(screen.x, screen.y));
			Vector2 scaledScreen = UISettings.ScaledScreen;
			// Plates more than 200 GUI units past either horizontal edge are skipped.
			if (!(gui.x < -200f) && !(gui.x > scaledScreen.x + 200f))
			{
				Rect rect = new Rect(gui.x - 100f, gui.y - 12f, 200f, 24f);
				Color textColor = _style.normal.textColor;
				Vector2 textSize = _style.CalcSize(new GUIContent(text));
				// Hugs the measured text with 3 units of padding at each side and 1 above and
				// below, centred on the point.
				Rect backing = new Rect(gui.x - textSize.x / 2f - 3f, rect.y + (rect.height - textSize.y) / 2f - 1f, textSize.x + 6f, textSize.y + 2f);
				bool moved = true;
				// Each overlap lifts the backing to just above the placed plate; the whole list is
				// rescanned because the new spot may overlap another, until a pass moves nothing.
				while (moved)
				{
					moved = false;
					foreach (Rect placed in _placed)
					{
						if (backing.Overlaps(placed))
						{
							backing.y = placed.yMin - backing.height - 1f;
							moved = true;
						}
					}
				}
				_placed.Add(backing);
				GuiWindows.Fill(backing, new Color(0f, 0f, 0f, 0.55f));
				if (owner != null)
				{
					bool isAttackTarget = _local != null && _local.attackTargetNetId == owner.netId;
					bool hasStatusBar = StatusWindows.Instance != null && StatusWindows.Instance.HasBar(owner.netId);
					// Outline priority: attack target in thick red, then hover in white, then an
					// open status bar in grey.
					if (isAttackTarget)
					{
						GuiWindows.Outline(backing, new Color(1f, 0.15f, 0.1f), 2f);
					}
					else if (hovered)
					{
						GuiWindows.Outline(backing, Color.white);
					}
					else if (hasStatusBar)
					{
						GuiWindows.Outline(backing, new Color(0.62f, 0.62f, 0.62f));
					}
				}
				else if (hovered || (itemSerial != 0 && backing.Contains(Event.current.mousePosition)))
				{
					GuiWindows.Outline(backing, Color.white);
				}
				if (owner != null)
				{
					Plates.Add((owner, GuiToWorld(backing)));
				}
				if (itemSerial != 0)
				{
					ItemPlates.Add((itemSerial, backing));
				}
				// The shared style is tinted per plate; only its normal colour is restored
				// afterwards.
				_style.normal.textColor = UISettings.TextColor(color);
				_style.hover.textColor = UISettings.TextColor(color);
				_style.active.textColor = UISettings.TextColor(color);
				_style.focused.textColor = UISettings.TextColor(color);
				GUI.Label(backing, text, _style);
				_style.normal.textColor = textColor;
			}
		}
	}
}
public sealed class NetHotkeys : MonoBehaviour
{
	public static string LastError;

	private GUIStyle _errorStyle;

	private GUIStyle _deadStyle;

	private int _guiDragFrame = -1;

	/// <summary>
	/// Writes to the system chat channel, or to the Unity log when no chat window exists; empty
	/// messages are dropped.
	/// </summary>
	public static void Flash(string message)
	{
		if (!string.IsNullOrEmpty(message))
		{
			if (ChatWindow.Instance != null)
			{
				ChatWindow.Instance.Write(ChatChannel.System, message);
			}
			else
			{
				Debug.Log(message);
			}
		}
	}

	private void Awake()
	{
		base.useGUILayout = false;
	}

	private void OnGUI()
	{
		if (GuiWindows.SkipRepeatedDrag(ref _guiDragFrame))
		{
			return;
		}
		UISettings.BeginScaledGui();
		NetworkMobile local = ((NetworkClient.localPlayer != null) ? NetworkClient.localPlayer.GetComponent<NetworkMobile>() : null);
		if (local != null && local.dead)
		{
			if (_deadStyle == null)
			{
				_deadStyle = UISettings.NoHover(new GUIStyle(GUI.skin.label)
				{
					fontSize = 22,
					alignment = TextAnchor.MiddleCenter,
					normal = 
					{
						textColor = UISettings.TextColor(new Color(0.8f, 0.85f, 1f))
					}
				});
			}
			GUI.Label(new Rect(0f, UISettings.ScaledScreen.y * 0.35f, UISettings.ScaledScreen.x, 40f), "You are dead — press R to resurrect", _deadStyle);
		}
		if (!string.IsNullOrEmpty(LastError))
		{
			if (_errorStyle == null)
			{
				_errorStyle = UISettings.NoHover(new GUIStyle(GUI.skin.label)
				{
					fontSize = 18,
					wordWrap = true,
					normal = 
					{
						textColor = UISettings.TextColor(Color.red)
					}
				});
			}
			GUI.Label(new Rect(10f, 100f, UISettings.ScaledScreen.x - 20f, 200f), LastError, _errorStyle);
		}
	}

	private void Start()
	{
		foreach (string arg in Environment.GetCommandLineArgs())
		{
			// Connects to localhost once at start, filling in a test account only if none is set.
			if (arg == "-uoconnect" && NetworkManager.singleton != null)
			{
				Debug.Log("NetHotkeys: -uoconnect, connecting to localhost");
				if (string.IsNullOrEmpty(UOAuthenticator.ClientAccount))
				{
					UOAuthenticator.ClientAccount = "testclient";
					UOAuthenticator.ClientPassword = "test";
				}
				NetworkManager.singleton.networkAddress = "localhost";
				NetworkManager.singleton.StartClient();
				break;
			}
		}
	}

	private void Update()
	{
		Keyboard keyboard = Keyboard.current;
		if (keyboard == null || NetworkManager.singleton == null)
		{
			return;
		}
		// H hosts and C connects only when networking is idle, DevTools is on and no GUI control
		// has keyboard focus; H wins if both are pressed.
		bool canStart = !NetworkServer.active && !NetworkClient.active && ShardConfig.DevTools && GUIUtility.keyboardControl == 0;
		if (canStart && keyboard.hKey.wasPressedThisFrame)
		{
			Debug.Log("NetHotkeys: starting host");
			EnsureTestCredentials();
			NetworkManager.singleton.StartHost();
		}
		else if (canStart && keyboard.cKey.wasPressedThisFrame)
		{
			Debug.Log("NetHotkeys: connecting to localhost");
			EnsureTestCredentials();
			NetworkManager.singleton.networkAddress = "localhost";
			NetworkManager.singleton.StartClient();
		}
	}

	private static void EnsureTestCredentials()
	{
		if (string.IsNullOrEmpty(UOAuthenticator.ClientAccount))
		{
			UOAuthenticator.ClientAccount = "test";
			UOAuthenticator.ClientPassword = "test";
		}
	}
}
