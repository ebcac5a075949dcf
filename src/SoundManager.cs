/*
 * Loads the sound effects and two songs, then plays effects through static calls and keeps the
 * short-lived instances in a list that Update prunes once they stop. Chimes rise in pitch with
 * each quick pickup, and Update resets the step after 1.25 seconds without a chime. The magnet and
 * time-warning sounds loop and are held in public fields so they can be stopped later. Music
 * follows the menu or game state whenever playback changes, and its volume eases down each frame
 * to a floor. Initialize must run before PlaySound, because effects are looked up by the Sounds
 * enum's numeric value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;

namespace PigsCantFly
{
    public class SoundManager
    {
        /// <summary>
        /// Filled in enum order, so (int)sound is the index of the matching effect.
        /// </summary>
        private static List<SoundEffect> sounds = new List<SoundEffect>();
        public static SoundEffectInstance magnetLoop;
        public static SoundEffectInstance timeWarning;

        public static Song gameMusic, menuMusic;

        /// <summary>
        /// Pitch step for the next chime, from 0 up to 12; Update sets it back to 0 when chimeTime
        /// runs out.
        /// </summary>
        private static int nextChime = 0;
        private static float chimeTime = 0;
        /// <summary>
        /// Volume lost per second while the game owns the player: 2/1600 is 0.00125, so the volume
        /// falls from 0.4 to the 0.25 floor in 120 seconds.
        /// </summary>
        private static float musicFadeRate = 2.0f / 1600.0f;

        /// <summary>
        /// True while the time-warning loop is playing; stopTimeWarning clears it.
        /// </summary>
        private static bool timeOn = false;

        public static void Initialize()
        {
            for (int i = 0; i < (int)Sounds.Count; i++)
            {
                // Each asset name comes from the Sounds member for index i, so the enum order has
                // to match the order the list is filled in.
                sounds.Add(Game1.game.Content.Load<SoundEffect>(@"sfx\" + ((Sounds)i)));
            }

            SoundEffect.MasterVolume = 1.0f;

            gameMusic = Game1.game.Content.Load<Song>("maintheme_wp7");
            menuMusic = Game1.game.Content.Load<Song>("pcf_title2");

            // Every change in the player's state, such as a song ending, goes through UpdateMusic
            // to restart or switch the track.
            MediaPlayer.MediaStateChanged += new EventHandler<EventArgs>(MediaPlayer_MediaStateChanged);
            // The volume is only set when the game owns the media player, so the user's own music
            // is left as it is.
            if (MediaPlayer.GameHasControl)
            {
                MediaPlayer.Volume = 0.4f;
            }
        }

        private static void MediaPlayer_MediaStateChanged(object sender, EventArgs e)
        {
            // if we don't have control, bail out
            if (!MediaPlayer.GameHasControl)
            {
                return;
            }

            // Passing false means a song only starts if playback is stopped or paused, so a song
            // that is already playing is not restarted.
            UpdateMusic(false);
        }

        public static void PlaySound(Sounds sound)
        {
            // When effects are muted, nothing is created or tracked.
            if (!Game1.game.sfxOn)
            {
                return;
            }

            // Any failure while creating or playing an instance is swallowed, so a sound problem
            // never stops the game.
            try
            {
                SoundEffectInstance sfxInst = sounds[(int)sound].CreateInstance();

                if (sound == Sounds.MagnetLoop)
                {
                    // Loop instances are kept in their own fields and are not added to
                    // trackedInstances, so KillSounds and the pruning in Update never touch them.
                    magnetLoop = sfxInst;
                    magnetLoop.IsLooped = true;
                    magnetLoop.Play();
                }
                else if (sound == Sounds.TimeWarning)
                {
                    if (timeOn)
                    {
                        //already going, do nothing.  don't reset it/overlap
                        return;
                    }

                    timeWarning = sfxInst;
                    timeWarning.IsLooped = true;
                    timeWarning.Play();
                    timeOn = true;
                }
                else if (sound == Sounds.Chime)
                {
                    // Clamping to 12 keeps the pitch at or below 1.0, which is one octave up.
                    if (nextChime >= 12)
                    {
                        nextChime = 12;
                    }

                    // Pitch is the step divided by 12, in octaves. The third quick chime uses step
                    // 2 and plays at 2/12, and every chime after the twelfth stays at 1.0.
                    sfxInst.Pitch = nextChime++ / 12.0f;
                    // Each chime opens a 1.25 second window for the next one to climb a step.
                    chimeTime = 1.25f;

                    sfxInst.Play();
                    trackedInstances.Add(sfxInst);
                }
                else if (sound == Sounds.PerfectSlide)
                {
                    // The pitch follows the pig's score multiplier, capped like the chime. A
                    // multiplier of 6 gives a pitch of 0.5, half an octave up.
                    float tempMul = Game1.game.pig.scoreMultiplier;
                    if (tempMul >= 12.0f)
                    {
                        tempMul = 12.0f;
                    }

                    sfxInst.Pitch = tempMul / 12.0f;
                    sfxInst.Volume = 0.8f;
                    sfxInst.Play();
                    trackedInstances.Add(sfxInst);

                    // The Boost effect is layered on top at half volume. Like the chime, this
                    // branch skips the 15-instance cap.
                    sfxInst = sounds[(int)Sounds.Boost].CreateInstance();
                    sfxInst.Volume = 0.5f;
                    sfxInst.Play();
                    trackedInstances.Add(sfxInst);
                }
                else
                {
                    // Ordinary effects are capped at 15 tracked instances, and any request beyond
                    // that is dropped without a sound.
                    if (trackedInstances.Count < 15)
                    {
                        sfxInst.Play();
                        trackedInstances.Add(sfxInst);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public static void stopTimeWarning()
        {
            // The flag is cleared first, so the next TimeWarning request starts a new loop even
            // when no instance exists.
            timeOn = false;
            if (timeWarning != null)
            {
                timeWarning.Stop(false);
            }
        }

        /// <summary>
        /// This instance overload uses the same 15-instance cap but does not check the
        /// sound-effects setting.
        /// </summary>
        public void PlaySound(SoundEffect Snd)
        {
            if (trackedInstances.Count < 15)
            {
                SoundEffectInstance SndInst = Snd.CreateInstance();
                SndInst.Play();
                trackedInstances.Add(SndInst);
            }
        }

        private static List<SoundEffectInstance> trackedInstances = new List<SoundEffectInstance>();

        /// <summary>
        /// Only tracked instances are stopped here; they leave the list on the next Update, once
        /// they report Stopped.
        /// </summary>
        public static void KillSounds()
        {
            foreach (SoundEffectInstance SndInst in trackedInstances)
            {
                SndInst.Stop();
            }
        }

        public static void Update(TimeSpan time)
        {
            //update music vol
            if (MediaPlayer.GameHasControl)
            {
                // The fade is scaled by frame time, so the rate per second does not depend on the
                // frame rate.
                MediaPlayer.Volume -= musicFadeRate * (float)time.TotalSeconds;
                if (MediaPlayer.Volume < 0.25)
                {
                    MediaPlayer.Volume = 0.25f;
                }
            }

            //update sounds
            List<SoundEffectInstance> SndInstsToRemove = new List<SoundEffectInstance>();

            // Stopped instances are collected first and removed afterwards, because removing from
            // a List while enumerating it throws.
            foreach (SoundEffectInstance SndInst in trackedInstances)
            {
                if (SndInst.State == SoundState.Stopped)
                {
                    SndInstsToRemove.Add(SndInst);
                }
            }

            foreach (SoundEffectInstance SndInst in SndInstsToRemove)
            {
                trackedInstances.Remove(SndInst);
            }

            chimeTime -= (float)time.TotalSeconds;

            // Once 1.25 seconds pass without a chime, the next chime starts again at the base
            // pitch.
            if (chimeTime < 0)
            {
                nextChime = 0;
            }
        }

        /// <summary>
        /// forceChange plays the right song even if one is already playing, so the track can switch
        /// between menu and game.
        /// </summary>
        public static void UpdateMusic(bool forceChange)
        {
            if (MediaPlayer.GameHasControl)
            {
                try
                {
                    if (!Game1.game.musicOn)
                    {
                        if (MediaPlayer.State == MediaState.Playing)
                        {
                            MediaPlayer.Stop();
                        }
                    }
                    else if (forceChange || MediaPlayer.State == MediaState.Stopped || MediaPlayer.State == MediaState.Paused)
                    {
                        // A null uiSystem counts as being in the menu, so menu music plays before
                        // the UI exists.
                        if (Game1.game.uiSystem == null || Game1.game.uiSystem.inMainMenu)
                        {
                            MediaPlayer.Play(menuMusic);
                        }
                        else
                        {
                            MediaPlayer.Play(gameMusic);
                        }
                    }
                }
                catch (Exception)
                {
                    // If the player throws, music is turned off so later calls stop trying.
                    Game1.game.musicOn = false;
                }
            }
        }
    }
}
