/*
 * Holds music and effects volumes and on/off switches; new instances start at zero and false.
 */
using UnityEngine;

namespace Framework
{
	public class AudioPreferences
	{
		public float musicVolume;

		public float effectsVolume;

		public bool musicEnabled;

		public bool effectsEnabled;
	}
}
