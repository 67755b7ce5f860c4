/*
 * Attaches the camera to the spawned player object so the camera moves with it.
 */
using UnityEngine;

public class CameraFollow : MonoBehaviour {

	public GameObject player;
	private Vector3 offset;
	private float cameraZ;
	public bool isActivated;
	private Vector3 cameraStartPositon;

	private void Enable()
	{

	}

	public void InterInit()
	{
		// The object must already exist under this exact clone name when InterInit is called.
		player = GameObject.Find ("player_root(Clone)");
		transform.SetParent (player.transform);
		transform.localPosition = Vector3.zero;
	}

	void Start () {
		
	}

	void Update () {
	}

}
