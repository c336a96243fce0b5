/*
 * Drives one player's voice UI and, for the local player, feeds its identity and position into the
 * shared IxvomexClient singleton. Start caches the AudioSource and starts InitDelay, which after a
 * short wait gives the local player a fresh GUID and registers it in the client's PlayerTracker.
 * Update then works on a fixed cadence set by IxvomexClient.instance.voiceChunkSize. The local
 * instance pushes its position, username and id into the client. Remote instances only refresh
 * their label and a bracket-character level meter computed by GetPeakLevel from the attached
 * AudioSource.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System;

namespace Ixvomex
{
    [RequireComponent(typeof(AudioSource))]
    public class IxvomexPlayer : MonoBehaviour
    {
        /// <summary>
        /// Chooses between the two roles: true makes InitDelay register the player and Update write
        /// into the client; false makes Update draw only the label and meters.
        /// </summary>
        [Tooltip("This value needs to be set to true before the script is enabled/activated/started on the local player prefab at runtime, and disabled on the spawnable player prefab itself")]
        public bool isLocalVoiceActor;

        [Tooltip("For visual debug purposes only, do not change at runtime;  To change the local users name at runtime, please set it via IxvomexClient.instance.username via your other scripts")]
        public string username = global::Resources.StringTable.GetString22();

        [Tooltip("Slot in a Text component if you want to show usernames of each player serialized thru IxvoMex")]
        public Text UserLabel;

        [Tooltip("Slot in a Text component if you want to use them for displaying voice level meters of each player (left)")]
        public Text VoiceMeter_Left;

        [Tooltip("Slot in a Text component if you want to use them for displaying voice level meters of each player (right)")]
        public Text VoiceMeter_Right;

        /// <summary>
        /// In this class only InitDelay assigns it, and only for the local player; remote instances
        /// keep the initial value unless other code sets it through the public setter.
        /// </summary>
        public string PlayerId { get; set; } = global::Resources.StringTable.GetString22();
        public int SampleRate { get; set; } = 8000;
        AudioSource audio_source;
        /// <summary>
        /// Upper bound on characters per meter; levels from GetPeakLevel are scaled into the range
        /// 0 to maxMeterSize.
        /// </summary>
        const int maxMeterSize = 4;
        /// <summary>
        /// Seconds gathered since the last Update tick that did work; it is reset to zero rather
        /// than reduced by voiceChunkSize, so any overshoot is dropped.
        /// </summary>
        float currentTime = 0.0f;
        void Start()
        {
            audio_source = GetComponent<AudioSource>();     
            StartCoroutine(InitDelay()); 
        }

        IEnumerator InitDelay()
        {            
            // The short delay lets other components finish starting before IxvomexClient.instance
            // is read; this path does not check instance for null.
            yield return new WaitForSeconds(0.1f);

            if (isLocalVoiceActor)
            {
                IxvomexClient.instance.localPlayerPosition = this.gameObject.transform.position;
                // A new GUID each time this coroutine runs, so the local id differs every time the
                // component starts.
                PlayerId = Guid.NewGuid().ToString();
                IxvomexClient.instance.LocalPlayerId = PlayerId;
                IxvomexClient.instance.PlayerTracker.Add(new PlayerTrackerEntry(username, IxvomexClient.instance.LocalPlayerId, 0.0f, this.gameObject, null, this.gameObject.transform.position, Time.time));
            }
        }

        void Update()
        {
            // Nothing happens until the singleton exists, and the cadence timer doesn't advance
            // before then either.
            if (IxvomexClient.instance == null)
                return;

            currentTime += Time.deltaTime;

            // Example: with voiceChunkSize 0.1 at 60 fps, about 0.0167 s is added per frame, so
            // this block runs roughly every sixth or seventh frame.
            if (currentTime >= IxvomexClient.instance.voiceChunkSize)
            {
                if (isLocalVoiceActor)
                {
                    // Re-sent on every tick so that SendAudioAsync, which reads these client
                    // fields, packs the latest transform position, username and id.
                    IxvomexClient.instance.localPlayerPosition = this.gameObject.transform.position;
                    IxvomexClient.instance.defaultUsername = username;
                    IxvomexClient.instance.LocalPlayerId = PlayerId;

                    if (UserLabel != null)
                    {
                        UserLabel.color = new Color(1f, 1f, 1f);
                    }

                    if (UserLabel != null)
                    {
                        UserLabel.text = PlayerId + global::Resources.StringTable.GetString32() + username + global::Resources.StringTable.GetString33();
                    }
                }
                else
                {
                    if (UserLabel != null)
                    {
                        UserLabel.color = new Color(0.4f, 0.4f, 0.4f);
                    }

                    if (UserLabel != null)
                    {
                        UserLabel.text = PlayerId + global::Resources.StringTable.GetString32() + username + global::Resources.StringTable.GetString33();
                    }

                    if (audio_source.isPlaying && !isLocalVoiceActor)
                    {
                        // Example: a peak of 0.2 gives level 50, so 50 * 4 / 100 = 2 and each
                        // meter shows two characters; any peak of 0.4 or more clamps to the full
                        // four.
                        float level = GetPeakLevel(audio_source) * 250;
                        int leftMeterSize = Mathf.Clamp(Mathf.RoundToInt(level * maxMeterSize / 100), 0, maxMeterSize);
                        int rightMeterSize = Mathf.Clamp(Mathf.RoundToInt(level * maxMeterSize / 100), 0, maxMeterSize);

                        string leftMeter = new string('(', leftMeterSize);
                        string rightMeter = new string(')', rightMeterSize);

                        if (VoiceMeter_Left != null)
                        {
                            VoiceMeter_Left.text = leftMeter;
                        }

                        if (VoiceMeter_Right != null)
                        {
                            VoiceMeter_Right.text = rightMeter;
                        }
                    }
                }

                currentTime = 0.0f;
            }                               
        }      
        
        /// <summary>
        /// Returns the largest absolute value in a 256-float window of the clip, or 0 when the
        /// client singleton, the source or its clip is missing, or when the source is not playing.
        /// </summary>
        public float GetPeakLevel(AudioSource audioSource)
        {

            if (IxvomexClient.instance == null)
                return 0f;

            if (audioSource == null)
                return 0f;

            if (!audioSource.isPlaying)
            {
                return 0f;
            }

            // AudioClip.GetData fills the array with interleaved channel samples, so for a stereo
            // clip this window spans 128 frames.
            const int sampleWindow = 256;
            float[] samples = new float[sampleWindow];
            float maxSample = 0f;

            if (audioSource.clip == null)
                return 0f;

            // Reads from the start of the clip, not from the current playback position, so the
            // value reflects a fixed part of the clip.
            audioSource.clip.GetData(samples, 0);

            for (int i = 0; i < samples.Length; i++)
            {
                float sampleAbs = Mathf.Abs(samples[i]);
                if (sampleAbs > maxSample)
                {
                    maxSample = sampleAbs;
                }
            }

            return maxSample;
        }
    }
}
