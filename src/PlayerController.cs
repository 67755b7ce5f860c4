using DG.Tweening;
using UnityEngine;

/// <summary>
/// The player on the board: while the game is idle an arrow key moves it one cell, pushing a piece
/// that can move and stopping at walls and pieces that cannot. Each move is recorded with
/// GameManager after the pushed piece has recorded its own.
/// </summary>
public class PlayerController : MonoBehaviour
{
	public static PlayerController instance = null;

	public GameObject playerMesh;

	const float moveTime = 0.15f;

	bool isMoving;

	void Awake ()
	{
		instance = this;
	}

	void Update ()
	{
		if (GameManager.instance == null || GameManager.instance.gameState != GameManager.State.Idle || isMoving)
			return;
		if (Input.GetKeyDown (KeyCode.UpArrow)) {
			Move (new Vector3 (1, 0, 0), 90, "item move up", item => item.CanMoveUp ());
		} else if (Input.GetKeyDown (KeyCode.DownArrow)) {
			Move (new Vector3 (-1, 0, 0), 270, "item move down", item => item.CanMoveDown ());
		} else if (Input.GetKeyDown (KeyCode.LeftArrow)) {
			Move (new Vector3 (0, 0, 1), 0, "item move left", item => item.CanMoveLeft ());
		} else if (Input.GetKeyDown (KeyCode.RightArrow)) {
			Move (new Vector3 (0, 0, -1), 180, "item move right", item => item.CanMoveRight ());
		}
	}

	void Move (Vector3 direction, float angle, string pushMessage, System.Func<ItemController, bool> canPush)
	{
		Vector3 positionBefore = transform.localPosition;
		Quaternion rotationBefore = playerMesh.transform.localRotation;
		playerMesh.transform.localRotation = Quaternion.Euler (0, angle, 0);

		RaycastHit hit;
		if (Physics.Raycast (transform.position, direction, out hit, 1.0f)) {
			if (hit.collider.gameObject.tag != "Item" || !canPush (hit.collider.gameObject.GetComponent<ItemController> ()))
				return;
			Messenger.Broadcast (pushMessage, hit.collider.gameObject);
		}

		isMoving = true;
		transform.DOBlendableLocalMoveBy (direction, moveTime, false).OnComplete (() => {
			isMoving = false;
			GameManager.instance.AddPosition (gameObject.name, positionBefore, rotationBefore, transform.localPosition, playerMesh.transform.localRotation);
			GameManager.instance.CheckForUndo ();
		});
	}
}
