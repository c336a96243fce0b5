/*
 * Captures microphone audio in a Unity scene, encodes it through IxvomexCore and sends it as
 * Base64 text over a WebSocket or UDP component chosen in Start, while HandleIncomingVoicePacket
 * updates or spawns tracked remote players and plays the voice data they send. Start sets the
 * static instance, creates the transport and launches VoiceCaptureLoop, which reads the looping
 * one-second microphone clip every voiceChunkSize seconds while isRecording is true and otherwise
 * sends silence or pings. Update runs housekeeping each frame: it drops timed-out remote players
 * and restarts capture when the first microphone device or sampleRate changes. The isRecording
 * flag is shared state that ToggleMic, StopMicCapture, ChangeSampleRate and ReinitializeMic all
 * write and that the capture paths branch on. PlayerTrackerEntry holds each player's identity,
 * last-packet time and a small playback buffer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using StringTable = Resources.StringTable;

namespace Ixvomex
{
    
    /// <summary>
    /// Inspector component that holds a StreamlinedNetworkingMode choice and exposes its enum
    /// member name as text.
    /// </summary>
    public class NetworkingSettings : MonoBehaviour
    {
        [SerializeField]
        public StreamlinedNetworkingMode streamlinedNetworkingMode;
        /// <summary>
        /// Enum ToString gives the member name, or the number for a value outside the enum.
        /// </summary>
        public string StreamlinedModeName
        {
            get { return streamlinedNetworkingMode.ToString(); }
        }
    }

    /// <summary>
    /// Inspector component that holds a NetworkingProtocol choice and exposes its enum member name
    /// as text.
    /// </summary>
    public class ProtocolSettings : MonoBehaviour
    {
        [SerializeField]
        public NetworkingProtocol netProtocolMode;
        public string ProtocolModeName
        {
            get { return netProtocolMode.ToString(); }
        }
    }

    /// <summary>
    /// Singleton voice client: it owns microphone capture, the chosen transport component and the
    /// PlayerTracker list of known players.
    /// </summary>
    public class IxvomexClient : MonoBehaviour
    {
        [Tooltip("When this mode is set to Standalone, the voice system is meant to spawn your remote player prefabs and serialize their positions for you, localPlayer is expected to be hard-placed in the scene.  When other modes are selected (except for custom), these modes are meant to link your player prefabs that get spawned by these other player networking systems into to the voice system automatically -- all you have to do additionally is add/config the IxvomexPlayer script onto your player prefab(s) and make sure the IxvomexClient is in the scene where players get spawned in.  Please make sure the following options are enabled for Standalone mode, and disabled for all other modes: spawnRemotePlayers, destroyRemotePlayers, SerializePlayerPositions;  Please see documentation for more details about 'Custom' mode.")]
        [SerializeField]
        private StreamlinedNetworkingMode streamlinedNetworkingMode;

        [SerializeField]
        [Tooltip("Choose between UDP or WebSockets mode -- WebGL builds require WebSockets mode choosen here")]
        NetworkingProtocol netProtocolMode;
        /// <summary>
        /// Enum member name of the protocol choice, kept for text display.
        /// </summary>
        string netProtocolText
        {
            get { return netProtocolMode.ToString(); }
        }

        string networkingMode
        {
            get { return streamlinedNetworkingMode.ToString(); }
        }

        /// <summary>
        /// Assigned in Start, and most members reach their sibling state through this reference;
        /// before Start runs it is null, and the timeout sweep in Update checks for that.
        /// </summary>
        public static IxvomexClient instance;

        [Tooltip("Encryption Key -- please generate with button above, and ensure the key&iv match on all connected clients")]
        public string encryptionKey = StringTable.GetString22();

        [Tooltip("Encryption Initialization Vector -- please generate with button above, and ensure the key&iv match on all connected clients")]
        public string encryptionIV = StringTable.GetString22();

        [Tooltip("When true, the local player will transmit audio from the systems default microphone/input device -- you can easily set/get this value for 'local player mute/unmute' toggling via IxvomexClient.instance.isRecording")]
        public bool isRecording = false;

        [Tooltip("Select the audio encoding type for the client.")]
        [SerializeField]
        public AudioEncodingType audioEncodingType;

        [Tooltip("When enabled, voice packets are encrypted & decrypted on the client side -- requires a KEY/IV to be generated using the provided button when enabled & the key needs to be the same by all receiving parties")]
        public bool enableEncryption = false;

        [Tooltip("When enabled, Ixvomex client will spawn remote players when voice packets are received without a player gameobject already existing in the Scene & PlayerTracker; This does NOT spawn the localPlayer -- it needs to be put in the scene when this mode is enabled")]
        public bool spawnRemotePlayers = true;

        [Tooltip("When enabled, remote player positions will be serialized through ixvomex (once every interval, based on voiceChunk size)")]
        public bool SerializePlayerPositions = true;

        [Tooltip("When enabled, the local player will be heard by all other players in the interest group a.k.a. 'channel', reguardless of their world position (SpatialBlend = 2D), when disabled the local player will only be heard when someone is near them.")]
        public bool broadcastMode = false;

        [Tooltip("Please slot in your UI button's image for the Mic/Mute button (optional)")]
        public Image MicButtonIcon;

        [Tooltip("Please slot in your UI button's image for the Broadcast button (optional)")]
        public Image BroadcastButtonIcon;

        [Tooltip("Destroy remote players when they have timed out, based on the Ixvomex system (for use with spawnRemotePlayers enabled)")]
        public bool destroyRemotePlayers = true;
        [Tooltip("The timeout (in seconds) that Ixvomex decides a player has left/stopped talking to the server for use when destroyRemotePlayers is enabled ")]
        public float destroyPlayerTimeout = 5.0f;

        [Tooltip("Compression level of voice data -- must be consistent for all players in interest group/server")]
        public CompressionLevel compressionLevel = CompressionLevel.Optimal;

        [Tooltip("When enabled, verbose debug entries will be created in the console")]
        public bool debugEnabled = false;
        [Tooltip("If NetProtocolMode is set to WebSockets, this value determines if the client should try to connect using the ws:// or wss:// websocket URL type -- if testing via localhost this should be turned off, if connecting to any other hostname via websockets this should be turned on, and WebSockets+SSL cert should be properly configured on the IxvomexServer too")]
        [SerializeField]
        public bool SecureWS = true;

        [Tooltip("The hostname or IP address of the remote voice server")]
        public string serverHostname = "voice-relay.example";
        [Tooltip("The remote port of the voice server")]
        public int serverPort = 5056;

        [Tooltip("The voice 'channel' that the local player should belong to, can be changed on the fly at runtime -- make this unique for each scene or 'room' in your project")]
        public string interestGroup = StringTable.GetString22();
        /// <summary>
        /// Update never destroys the tracker entry whose idn equals this, and
        /// HandleIncomingVoicePacket never spawns a player for it.
        /// </summary>
        public string LocalPlayerId { get; set; } = StringTable.GetString22();
        public string defaultUsername { get; set; } = StringTable.GetString31();

        [Tooltip("The size (in seconds) of each voice chunk/frame -- recommended value is 0.5")]
        public float voiceChunkSize = 0.5f;

        [Tooltip("The player prefab to use when spawnRemotePlayers is enabled")]
        public GameObject playerPrefab;

        [Tooltip("The sampling rate the local player encodes their mic data at, can be unique per player and changed on demand")]
        private int _sampleRate;
        [SerializeField]
        public int sampleRate = 8000;

        [SerializeField]
        public List<PlayerTrackerEntry> PlayerTracker;

        #region Private Variables
        /// <summary>
        /// Created in Start, before the capture coroutine starts, because every encoding call goes
        /// through it.
        /// </summary>
        public IxvomexCore Core { get; set; }
        public Coroutine voiceCaptureCoroutine { get; set; }
        private string _selectedMicrophone;
        private AudioClip _microphoneClip;
        /// <summary>
        /// Read cursor into the looping microphone clip; samples between it and the current record
        /// position have not been sent yet.
        /// </summary>
        private int _lastSamplePosition = 0;
        /// <summary>
        /// Highest number of bracket characters drawn on each side of the voice meter.
        /// </summary>
        private const int _maxMeterSize = 4;
        /// <summary>
        /// Device name seen on the previous frame; Update compares it with the current first device
        /// to detect unplugging or switching.
        /// </summary>
        private string _prevDeviceName;
        private string _deviceName;
        private IxvomexWebSocketClient ixvomexwsclient;
        private IxvomexUDPClient ixvomexUDPclient;
        private AudioClip _playbackClip;
        /// <summary>
        /// Snapshot filled in Awake and by RefreshMicDevices only; it does not follow device
        /// changes unless RefreshMicDevices is called again.
        /// </summary>
        public List<string> micDeviceList { get; private set; } = new List<string>();
        public Vector3 localPlayerPosition { get; set; } = new Vector3(0, 0.0f, 0);

        /// <summary>
        /// "__Internal" binds to a native function linked into the WebGL player build.
        /// </summary>
        [DllImport("__Internal")]
        private static extern IntPtr GetWebGLHeapPtr();

        /// <summary>
        /// Releases a heap buffer whose address ParseHeapPointer received as text.
        /// </summary>
        [DllImport("__Internal")]
        private static extern void FreePointer(int ptr);
        #endregion
        /// <summary>
        /// Serializable holder pairing an encoded string with raw sample data.
        /// </summary>
        [Serializable]
        public class VoicePacket
        {
            public string EncodedData { get; set; }
            public float[] Samples { get; set; }
        }

        /// <summary>
        /// Order matters: Core and instance are set before VoiceCaptureLoop starts because the loop
        /// uses both, and isRecording is forced false at the end, so the microphone stays idle
        /// until ToggleMic.
        /// </summary>
        void Start()
        {
            Core = new IxvomexCore();
            IxvomexClient.instance = this;
            // Syncing the applied rate here stops the first Update from seeing a change and
            // restarting capture.
            instance._sampleRate = instance.sampleRate;
            if (netProtocolMode == NetworkingProtocol.WebSockets)
            {
                ixvomexwsclient = gameObject.AddComponent<IxvomexWebSocketClient>();
                // The scheme follows SecureWS; the host and port come from the inspector fields.
                ixvomexwsclient.WSSSocketUrl = (SecureWS ? "wss://" : "ws://") + serverHostname + ":" + serverPort;
                ixvomexwsclient.Connect();
            }
            else
            {
                // Start creates exactly one transport, the WebSocket client or the UDP client, so
                // the idle branch of VoiceCaptureLoop always has one transport to wait on.
                ixvomexUDPclient = gameObject.AddComponent<IxvomexUDPClient>();
                ixvomexUDPclient.RetryResolve();
            }
            // Priming both names with the same device keeps the first Update from treating startup
            // as a device change.
            _deviceName = GetFirstMicrophoneDevice();
            _prevDeviceName = _deviceName;
            instance.voiceCaptureCoroutine = instance.StartCoroutine(instance.VoiceCaptureLoop());
            isRecording = false;
        }

        /// <summary>
        /// Runs every frame: timeout sweep, device-change detection, then sample-rate change
        /// detection.
        /// </summary>
        private void Update()
        {
            if (instance != null && destroyRemotePlayers)
            {
                // Expired entries are gathered first and removed after the loop, because removing
                // from a List during foreach throws InvalidOperationException.
                List<PlayerTrackerEntry> RemoveList = new List<PlayerTrackerEntry>();
                foreach (var entry in PlayerTracker)
                {
                    if ((Time.time - entry.lastPacketReceivedTime) >= destroyPlayerTimeout)
                    {
                        // The local player's entry is kept however long it has gone without
                        // packets.
                        if (entry.idn != instance.LocalPlayerId)
                        {
                            Destroy(entry.playerGameObj);
                            RemoveList.Add(entry);
                        }
                    }
                }
                foreach (var item in RemoveList)
                {
                    PlayerTracker.Remove(item);
                }
            }

            // Returns null when no device is present, so unplugging the last microphone also
            // counts as a change and triggers a reinitialize.
            _deviceName = GetFirstMicrophoneDevice();
            if (_deviceName != _prevDeviceName)
            {
                // Device's changed
                OnDeviceChange();
                _prevDeviceName = _deviceName;
            }

            if (instance.sampleRate != instance._sampleRate)
            {
                // sampleRate's changed
                instance._sampleRate = instance.sampleRate;
                ChangeSampleRate(instance.sampleRate);
            }
        }

        /// <summary>
        /// Waits 0.25 s and then runs ReinitializeMic(true), which stops and restarts capture and
        /// leaves isRecording true; after ToggleMic the flag is true, then false during the 0.5 s
        /// pause, then true again, roughly 0.75 s in all.
        /// </summary>
        IEnumerator StartMicrophoneDelay()
        {
            yield return new WaitForSeconds(0.25f);
            StartCoroutine(ReinitializeMic(true));
        }
        /// <summary>
        /// A null result is passed on to Microphone.Start, which Unity treats as the default
        /// device.
        /// </summary>
        private string GetFirstMicrophoneDevice()
        {
            if (Microphone.devices.Length == 0)
            {
                return null;
            }
            return Microphone.devices[0];
        }

        /// <summary>
        /// Captures the flag before the coroutine starts, because StopMicCapture inside it clears
        /// isRecording.
        /// </summary>
        private void OnDeviceChange()
        {
            bool wasRecording = isRecording;
            StartCoroutine(ReinitializeMic(wasRecording));
        }

        /// <summary>
        /// StopMicCapture does nothing when isRecording is already false, and the flag is set back
        /// to true only when it was true before, so a muted client stays muted after the restart.
        /// </summary>
        IEnumerator ReinitializeMic(bool wasRecording)
        {
            StopMicCapture();
            // Half-second gap between ending and restarting the device.
            yield return new WaitForSeconds(0.5f);
            StartMicCapture();
            if(wasRecording)
            {
                isRecording = true;
            }
        }

        /// <summary>
        /// Starts a looping one-second clip at sampleRate, which at 8000 Hz holds 8000 samples; it
        /// does not set isRecording.
        /// </summary>
        public void StartMicCapture()
        {
            _selectedMicrophone = GetFirstMicrophoneDevice();
            _microphoneClip = Microphone.Start(_selectedMicrophone, true, 1, instance.sampleRate);
            // Moving the cursor to the current position keeps older clip contents from being sent
            // on the first pass.
            _lastSamplePosition = Microphone.GetPosition(_selectedMicrophone);

            if (debugEnabled)
                Debug.Log("Microphone Started on Device: " + _selectedMicrophone);
        }

        /// <summary>
        /// StopMicCapture clears isRecording, so the flag is saved and restored around the restart;
        /// Update has already stored the new rate in _sampleRate before calling this.
        /// </summary>
        public void ChangeSampleRate(int newSampleRate)
        {
            bool wasRecording = isRecording;
            StopMicCapture();
            instance.sampleRate = newSampleRate;
            StartMicCapture();
            isRecording = wasRecording;
        }

        /// <summary>
        /// Expects text "address,count", such as "5242880,4000", copies that many floats from the
        /// heap address, frees the buffer and passes the samples to ProcessOutgoingAudio.
        /// </summary>
        public void ParseHeapPointer(string message)
        {
            int heapPtr = 0;
            try
            {
                if (string.IsNullOrEmpty(message))
                {
                    Debug.LogError("Received null or empty message");
                    return;
                }

                string[] parts = message.Split(',');
                if (parts.Length != 2)
                {
                    Debug.LogError("Invalid message format. Expected: 'heapPtr,length'");
                    return;
                }

                // TryParse leaves heapPtr 0 on failure, so the finally block frees nothing for an
                // unreadable or non-positive address.
                if (!int.TryParse(parts[0], out heapPtr) || heapPtr <= 0)
                {
                    Debug.LogError(StringTable.GetString7());
                    return;
                }

                // Upper bound on the float count before allocating. Oversize requests are rejected
                // and their buffer is freed by the finally block.
                const int maxLength = 10000000;
                // From here on heapPtr holds a valid address, so each early return below lets the
                // finally block free the buffer.
                if (!int.TryParse(parts[1], out int length) || length <= 0)
                {
                    Debug.LogError(StringTable.GetString8());
                    return;
                }

                // The cap of 10,000,000 floats equals 40,000,000 bytes.
                if (length > maxLength)
                {
                    Debug.LogError(StringTable.GetString9());
                    return;
                }

                float[] audioData = new float[length];
                // Reads length times four bytes, because each float is four bytes.
                Marshal.Copy((IntPtr)heapPtr, audioData, 0, length);
                FreePointer(heapPtr);
                // Zeroing the address after the explicit free keeps the finally block from freeing
                // it a second time.
                heapPtr = 0;
                ProcessOutgoingAudio(audioData);
            }
            finally
            {
                if (heapPtr > 0)
                {
                    FreePointer(heapPtr);
                }
            }
        }

        /// <summary>
        /// Unmuting restarts capture after a short delay through StartMicrophoneDelay.
        /// </summary>
        public void ToggleMic()
        {
            // Muting only flips the flag and turns the icon red; the device keeps running while
            // VoiceCaptureLoop stops reading from it.
            isRecording = !isRecording;
            if (isRecording)
            {
                if (MicButtonIcon != null)
                    MicButtonIcon.color = new Color(0, 1, 0);
                StartCoroutine(StartMicrophoneDelay());

            }
            else
            {
                if (MicButtonIcon != null)
                    MicButtonIcon.color = new Color(1, 0, 0);
            }
        }

        /// <summary>
        /// Flips broadcastMode and sets the optional icon green when on and red when off.
        /// </summary>
        public void ToggleBroadcastMode()
        {
            broadcastMode = !broadcastMode;
            if (broadcastMode)
            {
                if (BroadcastButtonIcon != null)
                    BroadcastButtonIcon.color = new Color(0, 1, 0);

            }
            else
            {
                if (BroadcastButtonIcon != null)
                    BroadcastButtonIcon.color = new Color(1, 0, 0);
            }
        }

        /// <summary>
        /// Synchronous encode-and-send path for samples handed in from outside; it sends only
        /// through the WebSocket client and sends silence there while not recording.
        /// </summary>
        public void ProcessOutgoingAudio(float[] audiosamples)
        {
            string combinedAudioDataString = "";
            if (debugEnabled)
                Debug.Log("Send Sample of Length: " + audiosamples.Length.ToString() + StringTable.GetString11());
            if (isRecording)
            {
                // Mixes the samples down with gain 1.0 before encoding.
                audiosamples = Core.ConvertToMono(audiosamples, 1.0f);
                byte[] packet = null;
                // The encoder follows audioEncodingType; any other value leaves packet null and
                // reaches the error branch.
                if (audioEncodingType == AudioEncodingType.UncompressedPCM)
                {
                    packet = Core.EncodeAudio(audiosamples);
                }
                else if(audioEncodingType == AudioEncodingType.MuLaw)
                {
                    packet = Core.EncodeAudioMuLaw(audiosamples);
                }
                else if(audioEncodingType == AudioEncodingType.ADPCM)
                {
                    packet = Core.EncodeAudioADPCM(audiosamples);
                }

                if(packet != null)
                {
                    // Encoded bytes travel as Base64 text.
                    combinedAudioDataString = Convert.ToBase64String(packet);
                    if (debugEnabled)
                        Debug.Log("Sending Data over IXVOMEX RELAY CORE");
                    //send voice over _socket
                    if (ixvomexwsclient != null)
                    {
                        ixvomexwsclient.SendAudio(combinedAudioDataString);
                    }
                }
                else
                {
                    if (debugEnabled)
                        Debug.LogError("Error: compression packet couldn't be generated (null)");
                }
                // The meter is refreshed only on the recording path.
                Update_VoiceINDICATOR(); //update the UI meter of the local player's voice output intensity
                return;
            }
            else
            {
                if (ixvomexwsclient != null)
                {
                    ixvomexwsclient.SendSilence();
                }
            }
            return;

        }
        /// <summary>
        /// Runs for the object's lifetime: the inner loop sends chunks while recording, and the
        /// outer loop keeps the connection busy with silence or pings while muted.
        /// </summary>
        public IEnumerator VoiceCaptureLoop()
        {
            while (true)
            {
                while (IxvomexClient.instance.isRecording)
                {
                    int currentPosition = Microphone.GetPosition(_selectedMicrophone);

                    if (currentPosition != _lastSamplePosition)
                    {
                        // Adding the clip length before the modulo handles wrap-around: with an
                        // 8000-sample clip, last position 7000 and current 3000, it yields (3000 -
                        // 7000 + 8000) % 8000 = 4000.
                        int samplesToCopy = (currentPosition - _lastSamplePosition + _microphoneClip.samples) % _microphoneClip.samples;

                        if (samplesToCopy > 0)
                        {
                            float[] audioSamples = new float[samplesToCopy];
                            // GetData on a clip wraps past the end back to the start, so a read
                            // that began at 7000 continues at sample 0.
                            _microphoneClip.GetData(audioSamples, _lastSamplePosition);

                            // The cursor moves before encoding, so the next pass starts after
                            // these samples whatever happens to the encode task.
                            _lastSamplePosition = currentPosition;
                            audioSamples = Core.ConvertToMono(audioSamples, 1.0f);


                            // Create a task to encode the audio asynchronously
                            Task<byte[]> encodingTask = null;

                            // Encoding runs as a Task, and the continuation after these branches
                            // hands the finished task to IxvomexSendAsync, so the coroutine does
                            // not wait for encoding before its next chunk wait.
                            if(audioEncodingType == AudioEncodingType.UncompressedPCM)
                            {
                                encodingTask = Core.EncodeAudioAsync(audioSamples);
                            }
                            if(audioEncodingType == AudioEncodingType.MuLaw)
                            {
                                encodingTask = Core.EncodeAudioAsyncMuLaw(audioSamples);
                            }
                            if(audioEncodingType == AudioEncodingType.ADPCM)
                            {
                                encodingTask = Core.EncodeAudioAsyncADPCM(audioSamples);
                            }

                            
                            // Use ContinueWith to execute the next lines upon task completion
                            encodingTask.ContinueWith(task => IxvomexSendAsync(task));
                        }
                    }
                    Update_VoiceINDICATOR(); //update the UI meter of the local player's voice output intensity
                    // Sets the capture cadence; the flag is checked again only after this wait.
                    yield return new WaitForSeconds(voiceChunkSize);
                }


                // Muted path: the WebSocket transport gets silence and the UDP transport gets a
                // ping, and each waits one chunk before isRecording is checked again.
                if (ixvomexwsclient != null)
                {
                    ixvomexwsclient.SendSilence();
                    yield return new WaitForSeconds(voiceChunkSize);
                }
                if(ixvomexUDPclient != null)
                {
                    ixvomexUDPclient.SendPingAsync();
                    yield return new WaitForSeconds(voiceChunkSize);
                }
            }
        }

        /// <summary>
        /// Checks for a fault before awaiting, so an encoding failure is only logged, and only when
        /// debugEnabled is on, instead of being thrown.
        /// </summary>
        async Task IxvomexSendAsync(Task<byte[]> encodingTask)
        {
            if (encodingTask.Exception != null)
            {
                if(debugEnabled)
                    Debug.LogError("Error encoding audio: " + encodingTask.Exception.Message);
                return;
            }

            // The task is already complete at this point, so the await returns its bytes at once.
            byte[] dataPacket = await encodingTask;

            string combinedAudioDataString = Convert.ToBase64String(dataPacket);

            if (debugEnabled)
                Debug.Log("Sending Data over IXVOMEX RELAY CORE");
            // Send voice data over _socket
            if (ixvomexwsclient != null)
            {
                ixvomexwsclient.SendAudio(combinedAudioDataString);
            }
            // The UDP send is awaited; the WebSocket send above is not.
            if (ixvomexUDPclient != null)
            {
                await ixvomexUDPclient.SendAudioAsync(combinedAudioDataString);
            }
        }

         /// <summary>
         /// Awake runs before Start, so the device list exists before any UI asks for it.
         /// </summary>
         void Awake()
        {
            RefreshMicDevices();
        }

        public void RefreshMicDevices()
        {
            micDeviceList = Microphone.devices.ToList();
            if (debugEnabled)
                Debug.Log("Available devices: " + string.Join(", ", micDeviceList));
        }

        public int GetMicDeviceCount()
        {
            return micDeviceList.Count;
        }

        /// <summary>
        /// An out-of-range index returns a fixed message string instead of throwing.
        /// </summary>
        public string GetMicDeviceAt(int index)
        {
            if (index >= 0 && index < micDeviceList.Count)
            {
                return micDeviceList[index];
            }
            return "No device named that";
        }

        /// <summary>
        /// Does nothing while not recording; clearing the flag also ends VoiceCaptureLoop's inner
        /// loop at its next check.
        /// </summary>
        public void StopMicCapture()
        {
            if (!isRecording)
            {
                return;
            }

            isRecording = false;
            Microphone.End(null);


            if (debugEnabled)
                Debug.Log("Recording stopped");
        }

        /// <summary>
        /// Returns the RMS of the 256 samples just behind the record position, times 5; if every
        /// sample is 0.1, the RMS is 0.1 and the result is 0.5.
        /// </summary>
        public float GetMicLoudness()
        {
            float sensitivityMultiplier = 5.0f; //adjust or give user ui sliders to change their sensitivity - how intense their voice must be to show any level/color changes
            if (!isRecording)
            {
                return 0.0f;
            }

            if (!Microphone.IsRecording(_selectedMicrophone))
            {
                return 0.0f;
            }

            // For the first 256 positions of each lap around the clip this is negative, and the
            // method returns 0.
            int currentPosition = Microphone.GetPosition(_selectedMicrophone) - 256;
            if (currentPosition < 0)
            {
                return 0.0f;
            }

            float[] samples = new float[256];
            _microphoneClip.GetData(samples, currentPosition);

            float sum = 0;
            for (int i = 0; i < samples.Length; i++)
            {
                sum += samples[i] * samples[i];
            }

            return Mathf.Sqrt(sum / samples.Length) * sensitivityMultiplier;
        }

        /// <summary>
        /// Only the first tracked player whose IxvomexPlayer is flagged as the local voice actor
        /// is updated. Every tracked object must carry a IxvomexPlayer in its children, or this
        /// throws.
        /// </summary>
        void Update_VoiceINDICATOR()
        {
            //update interface for LOCAL PLAYER
            foreach (var playerEntry in PlayerTracker)
            {
                if (playerEntry.playerGameObj != null)
                {
                    if (playerEntry.playerGameObj.GetComponentInChildren<IxvomexPlayer>().isLocalVoiceActor == true)
                    {
                        IxvomexPlayer player = playerEntry.playerGameObj.GetComponentInChildren<IxvomexPlayer>();
                        // With the extra factor of 250, a loudness of 0.4 gives micLevel 100,
                        // which fills all _maxMeterSize (4) meter segments.
                        float micLevel = GetMicLoudness() * 250;

                        // Worked example: a loudness of 0.2 gives micLevel 50, then 50 * 4 / 100 =
                        // 2, so each side shows two brackets.
                        int voicemeterLevel = Mathf.Clamp(Mathf.RoundToInt((micLevel * _maxMeterSize) / 100), 0, _maxMeterSize);
                        int voicemeterLevel2 = Mathf.Clamp(Mathf.RoundToInt((micLevel * _maxMeterSize) / 100), 0, _maxMeterSize);

                        string voicemeterText = new string('(', voicemeterLevel);
                        string voicemeterText2 = new string(')', voicemeterLevel2);

                        if (player.VoiceMeter_Left != null)
                            player.VoiceMeter_Left.text = voicemeterText;
                        if (player.VoiceMeter_Right != null)
                            player.VoiceMeter_Right.text = voicemeterText2;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Finds the sender by trimmed ID, refreshes its position, spatial mode, sample rate, name
        /// and timeout, and plays the samples; an unknown ID may spawn a remote player instead, and
        /// that first packet is not played.
        /// </summary>
        public void HandleIncomingVoicePacket(float[] allaudio, string PLAYERNAMESTRING, string ID, float x, float y, float z, int sampleRate, bool isSpatial)
        {
            if (debugEnabled)
                Debug.Log("Received Audio Data of Length:" + allaudio.Length.ToString() + StringTable.GetString19() + PLAYERNAMESTRING + StringTable.GetString19() + ID + StringTable.GetString19() + x.ToString() + StringTable.GetString19() + y.ToString() + StringTable.GetString19() + z.ToString() + StringTable.GetString19() + sampleRate.ToString() + StringTable.GetString19() + isSpatial.ToString());

            AudioSource nameTagAudSrc = null;
            PlayerTrackerEntry targetentry = null;


            //get the existing target to update/is remote: if this player doesn't exist yet, we need to spawn it
            foreach (var playerEntry in PlayerTracker)
            {
                // Both IDs are trimmed, so surrounding whitespace does not block a match.
                if (playerEntry.idn.Trim() == ID.Trim())
                {
                    //the gameobject was destroyed by another system:
                    if (playerEntry.playerGameObj == null)
                    {
                        // Returning right after the removal ends the foreach before its enumerator
                        // can see the changed list.
                        PlayerTracker.Remove(playerEntry);
                        return;
                    }
                    // Entries without an AudioSource in their children are not updated, and
                    // targetentry stays null.
                    if (playerEntry.playerGameObj != null && playerEntry.playerGameObj.GetComponentInChildren<AudioSource>() != null)
                    {
                        if (SerializePlayerPositions)
                            playerEntry.playerGameObj.transform.position = new Vector3(x, y, z);

                        nameTagAudSrc = playerEntry.playerGameObj.GetComponentInChildren<AudioSource>();
                        // isSpatial true sets spatialBlend 0, which Unity plays fully 2D; false
                        // sets 1, fully 3D.
                        if (isSpatial)
                        {
                            nameTagAudSrc.spatialBlend = 0;
                        }
                        else
                        {
                            nameTagAudSrc.spatialBlend = 1;
                        }

                        // IxvomexPlayer is looked up on the root object only, while the
                        // AudioSource search above includes children.
                        if (playerEntry.playerGameObj.GetComponent<IxvomexPlayer>() != null)
                        {
                            playerEntry.playerGameObj.GetComponent<IxvomexPlayer>().SampleRate = sampleRate;
                            if (playerEntry.playerGameObj.GetComponent<IxvomexPlayer>().username.Trim() != PLAYERNAMESTRING.Trim())
                            {
                                playerEntry.playerGameObj.GetComponent<IxvomexPlayer>().username = PLAYERNAMESTRING.Trim();
                            }
                        }
                        // Resets the timeout that Update compares against destroyPlayerTimeout.
                        playerEntry.lastPacketReceivedTime = Time.time;

                        // The buffer is filled on the first packet that finds the entry, which for
                        // spawned players is their second packet.
                        if(!playerEntry.bufferInitialized)
                        {
                            CircleBufferInit(playerEntry);
                        }

                        targetentry = playerEntry;
                    }
                    break;
                }
            }

            //push to external audio source if audio was received and source exists/created above:
            if(nameTagAudSrc != null && targetentry!= null)
            {
                if (allaudio.Length > 0)
                {
                    CircleBufferSamples(allaudio, targetentry);

                    // With BufferSize 1 the write leaves currentIndex at 0, so the slot read here
                    // holds the samples just written; the slot is then cleared to null.
                    AudioClip ac = toAudioClip(targetentry.audioBuffer[targetentry.currentIndex], sampleRate);
                    targetentry.audioBuffer[targetentry.currentIndex] = null;

                    if (ac != null)
                    {
                        if(ac != null)
                        {
                            // The previous clip is destroyed before being replaced, because clips
                            // made with AudioClip.Create are Unity objects that stay in memory
                            // until destroyed.
                            if (nameTagAudSrc.clip != null)
                            {
                                UnityEngine.Object.Destroy(nameTagAudSrc.clip);
                                nameTagAudSrc.clip = null;
                            }
                            nameTagAudSrc.clip = ac;
                            nameTagAudSrc.Play();
                            if(debugEnabled)
                                Debug.Log(string.Format("{0}: Sample Length {1}", PLAYERNAMESTRING, ac.length));
                        }
                        else
                            if (debugEnabled)
                            Debug.Log(string.Format("MemoryStream has no data..."));
                    }
                    else
                        if (debugEnabled)
                        Debug.Log(string.Format("AudioClip Conversion Failed..."));
                }
            }
            else if (!string.IsNullOrEmpty(ID) && ID != LocalPlayerId && spawnRemotePlayers == true)
            {
                // Spawning is allowed only in play mode.
                if(Application.isPlaying)
                {
                    // Trimmed IDs equal to StringTable.GetString22() are not spawned.
                    if (ID.Trim() != StringTable.GetString22())
                    {
                        GameObject newplayer = UnityEngine.Object.Instantiate(IxvomexClient.instance.playerPrefab, new Vector3(x, y, z), Quaternion.identity);
                        // The new entry gets the current time, so the timeout sweep in Update does
                        // not remove it at once.
                        PlayerTracker.Add(new PlayerTrackerEntry(PLAYERNAMESTRING, ID, 0.0f, newplayer, null, new Vector3(x, y, z), Time.time));
                    }
                    if (debugEnabled)
                        Debug.Log("Remote Player Spawned");
                }
                else
                {
                    if (debugEnabled)
                        Debug.Log("Remote Player Spawning BLOCKED - Not Playing");
                }
            }
            else
            {
                if (debugEnabled)
                    Debug.Log("Audio not spawned: idn == BLANK or idn == localplayerID or spawnRemotePlayers == false");
            }

            return;
        }

        //fill the buffer with empty float arrays to create a delay from real time
        void CircleBufferInit(PlayerTrackerEntry entry)
        {
            // With N slots, playback reads the slot after the one just written, so the first N - 1
            // packets meet empty arrays and play nothing, and each later packet plays N - 1
            // packets late; with N = 1 there is no delay.
            for (int i = 0; i < PlayerTrackerEntry.BufferSize; i++)
            {
                entry.audioBuffer.Add(new float[0]);
            }

            entry.bufferInitialized = true;
        }

        void CircleBufferSamples(float[] samples, PlayerTrackerEntry entry)
        {
            // Stores the packet at the current index and advances it modulo BufferSize; (0 + 1) %
            // 1 = 0 keeps a one-slot buffer at index 0.
            entry.audioBuffer[entry.currentIndex] = samples;
            entry.currentIndex = (entry.currentIndex + 1) % PlayerTrackerEntry.BufferSize;
        }

        /// <summary>
        /// Returns null for null or empty data, which includes cleared slots and warm-up slots, so
        /// the caller skips playback.
        /// </summary>
        AudioClip toAudioClip(float[] audioData, int sampleRate)
        {
            if (audioData == null || audioData.Length == 0)
            {
                return null;
            }

            int samples = audioData.Length;
            // Builds a non-streaming mono clip with one frame per sample at the sender's rate;
            // 4000 samples at 8000 Hz gives 0.5 s.
            AudioClip audioClip = AudioClip.Create("RemoteVoice", samples, 1, sampleRate, false);
            if (audioClip != null)
            {
                audioClip.SetData(audioData, 0);
            }
            return audioClip;
        }
    }

//start dependency classes
    
    
    [Serializable]
    public class PlayerTrackerEntry
    {
        // Unique id for each player
        [SerializeField]
        public string username = "";
        /// <summary>
        /// Compared after trimming with incoming packet IDs, and untrimmed with LocalPlayerId in
        /// the timeout sweep.
        /// </summary>
        [SerializeField]
        public string idn = "";
        [SerializeField]
        public GameObject playerGameObj = null;
        [SerializeField]
        public Vector3 userpos = new Vector3();
        [SerializeField]
        public float lastPacketReceivedTime = 0.0f;

        /// <summary>
        /// Number of slots in the playback ring; 1 plays each packet as soon as it arrives.
        /// </summary>
        public const int BufferSize = 1;
        public int currentIndex = 0;
        public bool bufferInitialized = false;

        /// <summary>
        /// Only capacity is reserved here; the slots are added by CircleBufferInit, and until then
        /// indexing the list throws.
        /// </summary>
        public List<float[]> audioBuffer = new List<float[]>(BufferSize);

        // Constructor
        public PlayerTrackerEntry(string user, string id, float micvol, GameObject gameobj, GameObject micMeterObj, Vector3 upos, float time)
        {
            username = user;
            idn = id;
            playerGameObj = gameobj;
            userpos = upos;
            // Starting the timeout from the creation time gives a new entry the full
            // destroyPlayerTimeout before removal.
            lastPacketReceivedTime = time;
        }
    }
}
