/*
 * Plays a list of Music clips one after another, looping back to the first after the last. AddSong
 * hooks each clip's Ending event to ClipEnded, which stops the current clip, advances the index
 * and plays the next. Volume is only stored here and reaches a clip when Play starts it.
 */
using System;
using System.Collections;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectInput;
using Microsoft.DirectX.AudioVideoPlayback;

namespace LanlaNor {
	public class Jukebox:IDisposable {
		private ArrayList playList = new ArrayList();
		private bool isPlay;
		private bool isStoped;
		private bool isSetting;
		private int currentSongIndex;
		private int volume;

		public float Volume {
			set {
				// Maps 0..1 onto -4000..0, so 0.5 gives -2000 and 1 gives 0.
				this.volume = (int)(-4000 * (1.0f - value));
			}
		}
		public bool IsPlay {
			get {
				return isPlay;
			} set {
				isPlay = value;
			}
		}
		public bool IsStoped {
			get {
				return isStoped;
			} set {
				isStoped = value;
			}
		}
		public bool IsSetting {
			get {
				return isSetting;
			} set {
				isSetting = value;
			}
		}

		public Jukebox() {
		}
		public void Dispose() {
			foreach (Music music in playList) {
				music.Dispose();
			}
		}
		public void AddSong(string fileName) {
			Music music = new Music(fileName);
			music.Ending += new EventHandler(this.ClipEnded);
			playList.Add(music);
		}
		public void Stop() {
			isStoped = true;
			foreach (Music music in playList) {
				if (!music.Stopped) {
					music.Stop();
				}
			}
		}
		private void Next() {
			Music music = (Music)playList[currentSongIndex];
			music.Stop();
			currentSongIndex++;
			// Wraps to the first song, so a single-song list replays itself.
			if (currentSongIndex >= playList.Count) {
				currentSongIndex = 0;
			}
		}
		private void ClipEnded(object sender, EventArgs e) {
			Next();
			Play();
		}
		public void Play() {
			isStoped = false;
			// Needs at least one added song, or the ArrayList indexer throws.
			Music music = (Music)playList[currentSongIndex];
			music.Volume = this.volume;
			music.Play();
		}
	}
}
