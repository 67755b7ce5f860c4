/*
 * Destroys its GameObject three seconds after Start.
 */
using UnityEngine;
using System.Collections;

public class AutoKillParticle : MonoBehaviour {
	public void Start () {
		StartCoroutine(WaitToKillParticle());
	}
	
	public void Update () {
		
	}
	private IEnumerator WaitToKillParticle(){
		// Scaled time, so the countdown halts while timeScale is zero.
		yield return new WaitForSeconds(3f);
		DestroyImmediate(this.gameObject);
	}
}
