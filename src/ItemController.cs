/*
 * Moves a grid item one unit per event with a DOTween ease, then casts rays in four horizontal
 * directions to find neighbours that share its GameObject name. On a match, both sides are marked
 * Connected, flattened and then scaled to zero. Every enabled instance listens to the same
 * Messenger events, so each handler first ignores calls aimed at another item. A move stores the
 * pre-move local pose and sets Moving; the tween's completion runs CrossCheck, which passes poses
 * to GameManager.AddPosition and either starts the connect sequence or broadcasts a wall check.
 * WallCrossCheck flags items hemmed in by walls, and CheckLevelEnd calls GameManager.GameEnd once
 * every visible item of some name is flagged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System.Linq;

public class ItemController : MonoBehaviour {
	/// <summary>
	/// Set by WallCrossCheck when walls sit on one x side and one z side at once (a corner); it is
	/// never cleared here, and CheckLevelEnd reads it on every item.
	/// </summary>
	public bool cOccured = false;
	/// <summary>
	/// Set by WallCrossCheck when walls sit on at least three of the four sides; CheckLevelEnd
	/// treats it the same as cOccured.
	/// </summary>
	public bool dOccured = false;
	/// <summary>
	/// Moving blocks new move events and the CanMove checks until CrossCheck finishes; Connected
	/// makes CrossCheck return early and lets OnConnectItems start the shrink.
	/// </summary>
	public enum State {
		Idle,
		Moving,
		Connected
	};

	public State itemState;
	public bool isConnector = false;
	public Ease ourEase = Ease.InOutSine;
	public float easeTime = 0.01f;

	/// <summary>
	/// Captured when a move starts and read by CrossCheck after the tween, so AddPosition receives
	/// the pose from before the move.
	/// </summary>
	private Vector3 posiBefore;
	private Quaternion rotaBefore;

	// Object event listeners
	void OnEnable () {
		// These registrations mirror OnDisable exactly; a changed event name or handler must be
		// changed in both places.
		Messenger.AddListener<GameObject>("item move up", this.MoveUp);
		Messenger.AddListener<GameObject>("item move down", this.MoveDown);
		Messenger.AddListener<GameObject>("item move left", this.MoveLeft);
		Messenger.AddListener<GameObject>("item move right", this.MoveRight);
		Messenger.AddListener<GameObject>("item connect", this.OnConnectItems);

		// This event has no argument and no item filter, so each listening item runs
		// WallCrossCheck on itself.
		Messenger.AddListener("item wallcrosscheck", this.WallCrossCheck);
	}

	void OnDisable () {
		Messenger.RemoveListener<GameObject>("item move up", this.MoveUp);
		Messenger.RemoveListener<GameObject>("item move down", this.MoveDown);
		Messenger.RemoveListener<GameObject>("item move left", this.MoveLeft);
		Messenger.RemoveListener<GameObject>("item move right", this.MoveRight);
		Messenger.RemoveListener<GameObject>("item connect", this.OnConnectItems);

		Messenger.RemoveListener("item wallcrosscheck", this.WallCrossCheck);
	}

	void Start () {
		// Start replaces the field initialisers and any Inspector values, so moves use InOutExpo
		// over 0.15 s.
		ourEase = Ease.InOutExpo;
		easeTime = 0.15f;
	}

	void Update () {
	}

	/// <summary>
	/// Tweens localPosition by +1 on x. Moving stays set until CrossCheck runs at tween completion,
	/// so a second event during the tween is dropped.
	/// </summary>
	private void MoveUp (GameObject item) {
		if (item != gameObject)
			return;
		if (itemState != State.Moving) {
			posiBefore = gameObject.transform.localPosition;
			rotaBefore = gameObject.transform.localRotation;

			itemState = State.Moving;
			item.transform.DOBlendableLocalMoveBy(new Vector3(1, 0, 0), easeTime, false).SetEase(ourEase)
				.OnComplete(CrossCheck);
		}
	}

	/// <summary>
	/// Same as MoveUp, but the tween moves by -1 on x.
	/// </summary>
	private void MoveDown (GameObject item) {
		if (item != gameObject)
			return;
		if (itemState != State.Moving) {
			posiBefore = gameObject.transform.localPosition;
			rotaBefore = gameObject.transform.localRotation;

			itemState = State.Moving;
			item.transform.DOBlendableLocalMoveBy(new Vector3(-1, 0, 0), easeTime, false).SetEase(ourEase)
				.OnComplete(CrossCheck);
		}
	}

	/// <summary>
	/// Same as MoveUp, but the tween moves by +1 on local y.
	/// </summary>
	private void MoveLeft (GameObject item) {
		if (item != gameObject)
			return;
		if (itemState != State.Moving) {
			posiBefore = gameObject.transform.localPosition;
			rotaBefore = gameObject.transform.localRotation;

			itemState = State.Moving;
			item.transform.DOBlendableLocalMoveBy(new Vector3(0, 1, 0), easeTime, false).SetEase(ourEase)
				.OnComplete(CrossCheck);
		}
	}

	/// <summary>
	/// Same as MoveUp, but the tween moves by -1 on local y.
	/// </summary>
	private void MoveRight (GameObject item) {
		if (item != gameObject)
			return;
		if (itemState != State.Moving) {
			posiBefore = gameObject.transform.localPosition;
			rotaBefore = gameObject.transform.localRotation;

			itemState = State.Moving;
			item.transform.DOBlendableLocalMoveBy(new Vector3(0, -1, 0), easeTime, false).SetEase(ourEase)
				.OnComplete(CrossCheck);
		}
	}

	// Checks if connector is movable
	public bool CanMoveUp () {
		// Returns false while Moving or Connected. Otherwise it casts a 1-unit ray along +x from
		// half a unit above the pivot and returns true only when nothing is hit; every hit branch
		// returns false, so any collider in range blocks.
		RaycastHit hit;
		if (itemState == State.Moving || itemState == State.Connected)
			return false;
		if (Physics.Raycast(new Vector3(gameObject.transform.position.x, gameObject.transform.position.y + 0.5f, gameObject.transform.position.z), new Vector3 (1, 0, 0), out hit, 1.0f)) {
			if (hit.collider.gameObject.name == gameObject.name) {
				return false;
			} else if (hit.collider.gameObject.tag == "Wall") {
				return false;
			}
			return false;
		} else {
			return true;
		}
	}

	/// <summary>
	/// Same test as CanMoveUp, with the ray along -x.
	/// </summary>
	public bool CanMoveDown () {
		RaycastHit hit;
		if (itemState == State.Moving || itemState == State.Connected)
			return false;
		if (Physics.Raycast(new Vector3(gameObject.transform.position.x, gameObject.transform.position.y + 0.5f, gameObject.transform.position.z), new Vector3 (-1, 0, 0), out hit, 1.0f)) {
			if (hit.collider.gameObject.name == gameObject.name) {
				return false;
			} else if (hit.collider.gameObject.tag == "Wall") {
				return false;
			}
			return false;
		} else {
			return true;
		}
	}

	/// <summary>
	/// Same test as CanMoveUp, with the ray along +z.
	/// </summary>
	public bool CanMoveLeft () {
		RaycastHit hit;
		if (itemState == State.Moving || itemState == State.Connected)
			return false;
		if (Physics.Raycast(new Vector3(gameObject.transform.position.x, gameObject.transform.position.y + 0.5f, gameObject.transform.position.z), new Vector3 (0, 0, 1), out hit, 1.0f)) {
			if (hit.collider.gameObject.name == gameObject.name) {
				return false;
			} else if (hit.collider.gameObject.tag == "Wall") {
				return false;
			}
			return false;
		} else {
			return true;
		}
	}

	/// <summary>
	/// Same test as CanMoveUp, with the ray along -z.
	/// </summary>
	public bool CanMoveRight () {
		RaycastHit hit;
		if (itemState == State.Moving || itemState == State.Connected)
			return false;
		if (Physics.Raycast(new Vector3(gameObject.transform.position.x, gameObject.transform.position.y + 0.5f, gameObject.transform.position.z), new Vector3 (0, 0, -1), out hit, 1.0f)) {
			if (hit.collider.gameObject.name == gameObject.name) {
				return false;
			} else if (hit.collider.gameObject.tag == "Wall") {
				return false;
			}
			return false;
		} else {
			return true;
		}
	}

	private void WallCrossCheck () {
		// Items already scaled to zero by a connection are skipped, so removed items never raise
		// flags.
		if (gameObject.transform.localScale == Vector3.zero)
			return;
        // Slots are 0 = +x, 1 = -x, 2 = -z and 3 = +z. Each slot is set when a 1-unit ray from the
        // pivot, with no 0.5 offset, hits a Wall-tagged collider first.
        bool[] tempChecks = new bool[4] { false, false, false, false };
        RaycastHit hit;
		// Each cast reassigns the out parameter hit, and a miss leaves its collider null, so one
		// direction's hit cannot carry into the next test.
		Physics.Raycast(gameObject.transform.position, new Vector3 (1, 0, 0), out hit, 1.0f);
		if (hit.collider != null && hit.collider.gameObject.tag == "Wall") {
			tempChecks[0] = true;
		}
		Physics.Raycast(gameObject.transform.position, new Vector3 (-1, 0, 0), out hit, 1.0f);
		if (hit.collider != null && hit.collider.gameObject.tag == "Wall") {
			tempChecks[1] = true;
		}
		Physics.Raycast(gameObject.transform.position, new Vector3 (0, 0, -1), out hit, 1.0f);
		if (hit.collider != null && hit.collider.gameObject.tag == "Wall") {
			tempChecks[2] = true;
		}
		Physics.Raycast(gameObject.transform.position, new Vector3 (0, 0, 1), out hit, 1.0f);
		if (hit.collider != null && hit.collider.gameObject.tag == "Wall") {
			tempChecks[3] = true;
		}
		// Any three walled sides set dOccured; for example, walls at +x, -x and -z fill slots 0, 1
		// and 2. Every three-side set contains a perpendicular pair, so the next test also sets
		// cOccured and CheckLevelEnd runs twice.
		if ((tempChecks[0] && tempChecks[1] && tempChecks[2]) || (tempChecks[3] && tempChecks[1] && tempChecks[2]) || (tempChecks[0] && tempChecks[1] && tempChecks[3]) || (tempChecks[3] && tempChecks[0] && tempChecks[2])) { 
			dOccured = true;
			CheckLevelEnd();
		}
		// Each pair joins an x slot with a z slot, so +x with -z (slots 0 and 2) counts, while
		// walls only at +x and -x (slots 0 and 1) do not.
		if ((tempChecks[0] && tempChecks[2]) || (tempChecks[0] && tempChecks[3]) || (tempChecks[1] && tempChecks[2]) || (tempChecks[3] && tempChecks[1])) {
			cOccured = true;
			CheckLevelEnd();	
		}
	}

	/// <summary>
	/// Runs when a move tween completes. An item already marked Connected by a neighbour whose
	/// tween ended first skips the whole check.
	/// </summary>
	private void CrossCheck () {
		if (itemState == State.Connected)
			return;
		Debug.DrawRay(gameObject.transform.position, new Vector3 (1, 0, 0));
		bool connected = false;
		RaycastHit hit;
		itemState = State.Moving;
		// A hit on a collider with this item's own name counts as a match. Four such rays run,
		// along +x, -x, -z and +z.
		if (Physics.Raycast(new Vector3(gameObject.transform.position.x, gameObject.transform.position.y + 0.5f, gameObject.transform.position.z), new Vector3 (1, 0, 0), out hit, 1.0f)) {
			if (hit.collider.gameObject.name == gameObject.name) {
				connected = true;
				// The neighbour must be Connected before the broadcast, or its OnConnectItems
				// would ignore the "item connect" event and never shrink.
				hit.collider.gameObject.GetComponent<ItemController>().itemState = State.Connected;
				GameManager.instance.AddPosition(hit.collider.gameObject.name, hit.collider.gameObject.transform.localPosition, hit.collider.gameObject.transform.localRotation, Vector3.zero, gameObject.transform.localRotation);
				Messenger.Broadcast("item connect", hit.collider.gameObject);
			}
		}

		Debug.DrawRay(gameObject.transform.position, new Vector3 (-1, 0, 0));
		if (Physics.Raycast(new Vector3(gameObject.transform.position.x, gameObject.transform.position.y + 0.5f, gameObject.transform.position.z), new Vector3 (-1, 0, 0), out hit, 1.0f)) {
			if (hit.collider.gameObject.name == gameObject.name) {
				connected = true;
				hit.collider.gameObject.GetComponent<ItemController>().itemState = State.Connected;
				GameManager.instance.AddPosition(hit.collider.gameObject.name, hit.collider.gameObject.transform.localPosition, hit.collider.gameObject.transform.localRotation, Vector3.zero, gameObject.transform.localRotation);
				Messenger.Broadcast("item connect", hit.collider.gameObject);
			}
		}

		Debug.DrawRay(gameObject.transform.position, new Vector3 (0, 0, -1));
		if (Physics.Raycast(new Vector3(gameObject.transform.position.x, gameObject.transform.position.y + 0.5f, gameObject.transform.position.z), new Vector3 (0, 0, -1), out hit, 1.0f)) {
			if (hit.collider.gameObject.name == gameObject.name) {
				connected = true;
				hit.collider.gameObject.GetComponent<ItemController>().itemState = State.Connected;
				GameManager.instance.AddPosition(hit.collider.gameObject.name, hit.collider.gameObject.transform.localPosition, hit.collider.gameObject.transform.localRotation, Vector3.zero, gameObject.transform.localRotation);
				Messenger.Broadcast("item connect", hit.collider.gameObject);
			}
		}

		Debug.DrawRay(gameObject.transform.position, new Vector3 (0, 0, 1));
		if (Physics.Raycast(new Vector3(gameObject.transform.position.x, gameObject.transform.position.y + 0.5f, gameObject.transform.position.z), new Vector3 (0, 0, 1), out hit, 1.0f)) {
			if (hit.collider.gameObject.name == gameObject.name) {
				connected = true;
				hit.collider.gameObject.GetComponent<ItemController>().itemState = State.Connected;
				GameManager.instance.AddPosition(hit.collider.gameObject.name, hit.collider.gameObject.transform.localPosition, hit.collider.gameObject.transform.localRotation, Vector3.zero, gameObject.transform.localRotation);
				Messenger.Broadcast("item connect", hit.collider.gameObject);
			}
		}

		// This item becomes the connector. Its first AddPosition covers the move from posiBefore
		// to the current pose, and its second passes the current pose with a zero third vector, as
		// each neighbour got; its own shrink is then started directly.
		if (connected) {
			itemState = State.Connected;
			isConnector = true;
			GameManager.instance.AddPosition(gameObject.name, posiBefore, rotaBefore, gameObject.transform.localPosition, gameObject.transform.localRotation);
			GameManager.instance.AddPosition(gameObject.name, gameObject.transform.localPosition, gameObject.transform.localRotation, Vector3.zero, gameObject.transform.localRotation);
			OnConnectItems(gameObject);
		} else {
			GameManager.instance.AddPosition(gameObject.name, posiBefore, rotaBefore, gameObject.transform.localPosition, gameObject.transform.localRotation);
			Messenger.Broadcast("item wallcrosscheck");
			itemState = State.Idle;
		}
	}

	/// <summary>
	/// Acts only on its own object once it is Connected. It scales to (0,1,0) over 1 s, flattening
	/// x and z while y stays 1, then calls OnItemDestroy; a Resources particle prefab spawns at the
	/// item.
	/// </summary>
	private void OnConnectItems (GameObject item) {
		if (gameObject == item && itemState == State.Connected) {
			if (GameManager.instance.soundEnabled)
				Messenger.Broadcast("play sfx", "interlogic_match");
			item.transform.DOScale(new Vector3(0, 1, 0), 1f).SetEase(Ease.OutSine).OnComplete(OnItemDestroy);
			Instantiate(Resources.Load("ConnectParticle"), item.transform.position, transform.rotation);
		}
	}

	/// <summary>
	/// The object is kept but scaled to exactly zero, which is how WallCrossCheck and CheckLevelEnd
	/// tell removed items apart. Only the connector rebroadcasts the wall check and calls
	/// AfterDestroyItems, so that runs once per connection rather than once per shrunk item.
	/// </summary>
	private void OnItemDestroy () {
		ScaleToZero(gameObject);
		if (isConnector) {
			Messenger.Broadcast("item wallcrosscheck");
			GameManager.instance.AfterDestroyItems();
		}
	}

	private void ScaleToZero (GameObject gObject) {
		gObject.transform.localScale = Vector3.zero;
	}

	/// <summary>
	/// For example, with two visible items named 'A' and only one of them flagged, cPass stays
	/// false; once both are flagged, GameEnd is called. Each passing name group calls GameEnd, so
	/// it can fire more than once in one run.
	/// </summary>
	private void CheckLevelEnd () {
        GameObject[] items = GameObject.FindGameObjectsWithTag("Item");
        // Items scaled to zero have been removed by a connection and must not block a group from
        // passing.
        items = items.Where(x => x.transform.localScale != Vector3.zero).ToArray();
        // One representative per name only drives the outer loop; the inner loop rescans every
        // item of that name.
        IEnumerable<GameObject> groupItems = items.GroupBy(e => e.name)
                                           .Select(e => e.First<GameObject>());
        foreach (var item in groupItems) {
            bool cPass = true;
            foreach (var item2 in items.Where(e => e.name == item.name)) {
                if ((item2.GetComponent<ItemController>().cOccured == false) && (item2.GetComponent<ItemController>().dOccured == false)) {
                    cPass = false;
                }
            }
            if (cPass) {
                if (PHreferences.DEBUG)
                    Debug.Log("IC GAME END");
                GameManager.instance.GameEnd();
            }
        }
    }
}
