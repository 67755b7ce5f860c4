/*
 * Treats any touch on the right half of the screen as one on-screen button.
 */
using UnityEngine;

namespace Rotorz.Demos.HatGuyDemo
{
	public class HatGuyTouchButton : MonoBehaviour
	{
		[HideInInspector]
		public bool isButtonDown;
		[HideInInspector]
		public bool isPressed;

		void Update()
		{
			// Both flags are cleared every frame, so they hold only while a matching touch exists.
			isButtonDown = false;
			isPressed = false;
			for (int i=0; i<Input.touchCount; i++) {
				Touch touch = Input.GetTouch(i);
				if(touch.position.x > Screen.width/2f){
					// Only the first right-half touch counts, and it is a new press only in its
					// Began frame.
					isButtonDown = touch.phase == TouchPhase.Began;
					isPressed = true;
					break;
				}
			}
		}
	}
}
