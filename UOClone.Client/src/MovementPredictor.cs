/*
 * Predicts the local player's steps ahead of the server. Tick checks the predicted tile against
 * the client's map, items and other mobiles, sends a sequenced move command, starts the view's
 * step at once, and queues the tile and facing each request should end at. Acks are matched
 * against the queue head, and any mismatch or deny snaps the view to the server's tile and facing.
 * A server tile change that matches no queued endpoint or recently reported tile also resyncs. The
 * constructor subscribes the reply handlers, so it must run before replies arrive.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UOClone.Server;
using UOClone.Shared;
using UOClone.Sim;

namespace UOClone.Client;

/// Client-authoritative movement for the local player: instead of waiting for
/// the server's heartbeat + response to step, keep a predicted tile and run a
/// few tiles ahead while the matching requests are in flight. The server's
/// sequenced MoveConfirm/MoveReject is the truth — unacked steps just resolve
/// to the server's answer (a normal lerp if it agreed, a rubber-band correction
/// if not).
public sealed class MovementPredictor
{
	/// <summary>
	/// One sent request and where it should leave the player; a turn keeps the current tile as
	/// EndTile.
	/// </summary>
	private struct Predicted
	{
		public ushort Seq;

		public Vector3Int EndTile;

		public byte EndFacing;
	}

	private readonly NetworkMobile _net;

	private readonly MobileView _view;

	/// <summary>
	/// Sent requests in send order; acks are compared only against the front entry by sequence
	/// number.
	/// </summary>
	private readonly List<Predicted> _queue = new List<Predicted>();

	private ushort _nextSeq;

	/// <summary>
	/// Requests still awaiting an ack or deny; Tick only sends while this equals the queue length
	/// and is below 5.
	/// </summary>
	private int _inFlight;

	private float _nextRequestAt;

	private float _holdUntil;

	private Vector3Int _predTile;

	private byte _predFacing;

	private bool _initialized;

	private const float DenyHoldSeconds = 0.35f;

	private const int RecentTileMemory = 8;

	private const float AutoDoorRetrySeconds = 0.6f;

	/// <summary>
	/// Added to a blocked direction modulo 8 to try its two neighbours, e.g. dir 0 tries 1 then 7,
	/// and dir 7 tries 0 then 6.
	/// </summary>
	private static readonly int[] SlideOffsets = new int[2] { 1, 7 };

	/// <summary>
	/// The last RecentTileMemory tiles reported by acks and denies, so OnServerTile does not treat
	/// them as unexpected moves.
	/// </summary>
	private readonly Queue<Vector3Int> _recentTiles = new Queue<Vector3Int>();

	private uint _doorAhead;

	private uint _lastAutoDoor;

	private float _autoDoorRetryAt;

	public MovementPredictor(NetworkMobile net, MobileView view)
	{
		_net = net;
		_view = view;
		_view.PredictionDriven = true;
		_net.MoveAcked += OnAck;
		_net.MoveDenied += OnDeny;
		_net.TileChanged += OnServerTile;
	}

	private void EnsureInitialized()
	{
		if (!_initialized)
		{
			_initialized = true;
			_predTile = _net.tile;
			_predFacing = (byte)(_net.facing & 7);
			_view.FacingOverride = _predFacing;
		}
	}

	public void Tick(int dir, bool run)
	{
		EnsureInitialized();
		// With nothing pending, the server's facing replaces the predicted one.
		if (_queue.Count == 0 && _inFlight == 0)
		{
			_predFacing = (byte)(_net.facing & 7);
		}
		_view.FacingOverride = _predFacing;
		// Nothing is sent without a direction, while a resync has left the queue shorter than the
		// in-flight count, or with five requests outstanding.
		if (dir < 0 || _queue.Count != _inFlight || _inFlight >= 5)
		{
			return;
		}
		float time = Time.time;
		// A request due within half a frame goes out now: due at 1.000 with time 0.992 and
		// deltaTime 0.016 gives 1.000, which is not below, so it is sent this frame.
		if (time < _holdUntil || time + Time.deltaTime * 0.5f < _nextRequestAt)
		{
			return;
		}
		_doorAhead = 0u;
		SimulateOutcome(dir, run, out var send, out var isStep, out var dest, out var endFacing);
		// Sends a use on the shut door ahead, at most once per door until AutoDoorRetrySeconds
		// pass, and not while hidden when that setting is on.
		if (_doorAhead != 0 && UISettings.AutoOpenDoors && (!UISettings.AutoOpenDoorsUnlessHidden || !_net.hidden) && (_doorAhead != _lastAutoDoor || Time.time >= _autoDoorRetryAt))
		{
			_lastAutoDoor = _doorAhead;
			_autoDoorRetryAt = Time.time + AutoDoorRetrySeconds;
			NetworkClient.Send(new UseItemMsg
			{
				serial = _doorAhead
			});
		}
		if (!send)
		{
			return;
		}
		ushort seq = _nextSeq++;
		_net.CmdMove((byte)dir, run, seq);
		_inFlight++;
		_queue.Add(new Predicted
		{
			Seq = seq,
			EndTile = (isStep ? dest : _predTile),
			EndFacing = endFacing
		});
		// A step lerps the view from the old predicted tile and blocks requests for the step's
		// duration; a turn only waits 0.08 s.
		if (isStep)
		{
			float stepSeconds = (float)MoveConstants.StepSecondsFor(run, _net.mounted);
			_view.BeginPredictedStep(_predTile, dest, run, stepSeconds);
			_predTile = dest;
			_nextRequestAt = time + stepSeconds;
		}
		else
		{
			_predFacing = endFacing;
			_view.FacingOverride = _predFacing;
			_nextRequestAt = time + 0.08f;
		}
	}

	/// <summary>
	/// A request not yet facing dir only turns; one already facing it steps. An occupied tile stops
	/// the step unless the player is dead or at full stamina. If dir is blocked, the two neighbours
	/// are tried as slides, and failing those only a turn toward dir is sent, or nothing if already
	/// facing it.
	/// </summary>
	private void SimulateOutcome(int dir, bool run, out bool send, out bool isStep, out Vector3Int dest, out byte endFacing)
	{
		send = true;
		isStep = false;
		dest = _predTile;
		endFacing = _predFacing;
		if (WorldOpen(dir, out var blocker, out _doorAhead))
		{
			if (_predFacing != dir)
			{
				endFacing = (byte)dir;
			}
			else if (Occupied(blocker) && !_net.dead && !StamFull())
			{
				send = false;
			}
			else
			{
				isStep = true;
				dest = blocker;
			}
			return;
		}
		// The slide probes discard their door result, so only a shut door in dir itself can be
		// auto-opened.
		foreach (int offset in SlideOffsets)
		{
			int slideDir = (dir + offset) & 7;
			if (WorldOpen(slideDir, out var slideDest, out var _) && (!Occupied(slideDest) || _net.dead || StamFull()))
			{
				if (_predFacing != slideDir)
				{
					endFacing = (byte)slideDir;
				}
				else
				{
					isStep = true;
					dest = slideDest;
				}
				return;
			}
		}
		if (_predFacing != dir)
		{
			endFacing = (byte)dir;
		}
		else
		{
			send = false;
		}
	}

	/// <summary>
	/// dest is returned even when a shut door or blocking item makes the result false; on a failed
	/// CanStep it stays the predicted tile.
	/// </summary>
	private bool WorldOpen(int dir, out Vector3Int dest, out uint shutDoor)
	{
		shutDoor = 0u;
		if (!PredictionMap.CanStep(new Point3D(_predTile.x, _predTile.y, (sbyte)_predTile.z), (Direction)(byte)dir, out var np))
		{
			dest = _predTile;
			return false;
		}
		dest = new Vector3Int(np.X, np.Y, np.Z);
		shutDoor = ShutDoorAt(dest);
		return shutDoor == 0 && !BlockingItemAt(dest);
	}

	private static bool BlockingItemAt(Vector3Int dest)
	{
		if (WorldItemsClient.Instance == null)
		{
			return false;
		}
		foreach (WorldItemData item in WorldItemsClient.Instance.AllItems)
		{
			if (item.x == dest.x && item.y == dest.y && MoveBlockers.ItemBlocks(item.graphic, item.isContainer, item.isCorpse, PredictionMap.StaticImpassable(item.graphic), item.z, PredictionMap.StaticHeight(item.graphic), dest.z))
			{
				return true;
			}
		}
		return false;
	}

	private static uint ShutDoorAt(Vector3Int dest)
	{
		if (WorldItemsClient.Instance == null)
		{
			return 0u;
		}
		foreach (WorldItemData item in WorldItemsClient.Instance.AllItems)
		{
			int graphic = item.graphic;
			// Counts as a shut door when the graphic is an even offset from DoorGraphicBase, at
			// most 1716, on dest's x and y with an overlapping z span; for dest.z 0 that accepts
			// item z from -19 to 15.
			if (graphic >= WorldSim.DoorGraphicBase && graphic <= 1716 && (graphic - WorldSim.DoorGraphicBase) % 2 == 0 && item.x == dest.x && item.y == dest.y && item.z < dest.z + 16 && item.z + 20 > dest.z)
			{
				return item.serial;
			}
		}
		return 0u;
	}

	private bool Occupied(Vector3Int dest)
	{
		foreach (MobileView view in MobileView.All)
		{
			NetworkMobile net = ((view != null) ? view.Net : null);
			// Only other living mobiles on the same x and y within 16 z block, excluding those
			// whose ownerNetId is the player's netId.
			if (!(net == null) && !(net == _net) && !net.dead && net.tile.x == dest.x && net.tile.y == dest.y && Mathf.Abs(net.tile.z - dest.z) < 16 && (net.ownerNetId == 0 || net.ownerNetId != _net.netId))
			{
				return true;
			}
		}
		return false;
	}

	private static bool StamFull()
	{
		CharacterSheetMsg? localSheet = PaperdollWindow.LocalSheet;
		if (localSheet.HasValue)
		{
			// With no sheet yet this is false, so occupied tiles block.
			return !(localSheet.Value.stam < localSheet.Value.stamMax);
		}
		return false;
	}

	/// <summary>
	/// An ack for the queue head confirms it, or resyncs hard if the tile or facing differs. Any
	/// other ack is taken as the server's position and the view lerps there at the networked run
	/// state.
	/// </summary>
	private void OnAck(ushort seq, Vector3Int at, byte face, byte result)
	{
		if (_inFlight > 0)
		{
			_inFlight--;
		}
		RememberTile(at);
		if (_queue.Count > 0 && _queue[0].Seq == seq)
		{
			Predicted predicted = _queue[0];
			_queue.RemoveAt(0);
			if (predicted.EndTile != at || predicted.EndFacing != face)
			{
				Resync(at, face, hard: true);
			}
		}
		else
		{
			if (at != _predTile)
			{
				Vector3Int from = _predTile;
				_predTile = at;
				_view.BeginPredictedStep(from, at, _net.running, (float)MoveConstants.StepSecondsFor(_net.running, _net.mounted));
			}
			_predFacing = (byte)(face & 7);
			_view.FacingOverride = _predFacing;
		}
	}

	/// <summary>
	/// Cancels all outstanding requests, restarts sequence numbers at 0 and pauses sending for
	/// DenyHoldSeconds before snapping.
	/// </summary>
	private void OnDeny(ushort seq, Vector3Int at, byte face)
	{
		_inFlight = 0;
		_nextSeq = 0;
		_holdUntil = Time.time + DenyHoldSeconds;
		RememberTile(at);
		Resync(at, face, hard: true);
	}

	private void OnServerTile(Vector3Int previous, Vector3Int now)
	{
		if (!_initialized || now == _predTile)
		{
			return;
		}
		foreach (Predicted predicted in _queue)
		{
			if (predicted.EndTile == now)
			{
				return;
			}
		}
		foreach (Vector3Int recentTile in _recentTiles)
		{
			if (recentTile == now)
			{
				return;
			}
		}
		_queue.Clear();
		Resync(now, _net.facing);
	}

	private void Resync(Vector3Int at, byte face, bool hard = true)
	{
		_queue.Clear();
		_predTile = at;
		_predFacing = (byte)(face & 7);
		_view.FacingOverride = _predFacing;
		if (hard)
		{
			_view.SnapPredicted(at);
		}
	}

	private void RememberTile(Vector3Int t)
	{
		_recentTiles.Enqueue(t);
		while (_recentTiles.Count > RecentTileMemory)
		{
			_recentTiles.Dequeue();
		}
	}
}
