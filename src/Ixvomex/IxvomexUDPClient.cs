/*
 * Sends this client's voice frames and pings to one voice server over UDP and passes decoded
 * packets from that server back into IxvomexClient. Start only creates the socket; the server is
 * resolved after RetryResolve, or a closed-connection error in the listener, waits two seconds and
 * runs InitResolveAndAttachConnection. That method resolves an IPv4 address, sets serverEndPoint,
 * starts the listen loop and sends a ping. SendAudioAsync encrypts or compresses a base64 frame
 * through Core, wraps it in AudioData JSON and sends it. ListenAsync reverses this path and hands
 * the decoded samples to HandleIncomingVoicePacket.
 */
using UnityEngine;
using System.Net;
using System.Net.Sockets;
using System;
using System.Collections;
using System.Threading.Tasks;
using System.Linq;

namespace Ixvomex
{
    public class IxvomexUDPClient : MonoBehaviour
    {
        /// <summary>
        /// Created in Start and shared by both send methods and the listen loop; every send and
        /// receive goes through this one socket.
        /// </summary>
        UdpClient udpClient;
        /// <summary>
        /// Null until a resolve succeeds; it is both the send target and the only sender
        /// ListenAsync accepts.
        /// </summary>
        IPEndPoint serverEndPoint;

        void Start()
        {
            udpClient = new UdpClient();
            // A larger OS receive buffer holds more queued datagrams between passes of the listen
            // loop.
            udpClient.Client.ReceiveBufferSize = 131070;
        }

        /// <summary>
        /// Entry point for connecting; InitWaitForSeconds supplies the two-second wait. Each call
        /// eventually starts another ListenAsync loop, which runs alongside any loop already
        /// running.
        /// </summary>
        public void RetryResolve()
        {
            StartCoroutine(InitWaitForSeconds());                       
        }
        
        void InitResolveAndAttachConnection()
        {
            // Dns.GetHostAddresses blocks the main thread, where the coroutine runs, until
            // resolution finishes, and it throws if the name can't be resolved; only the first
            // IPv4 result is kept and IPv6 results are ignored.
            IPAddress ipAddress = Dns.GetHostAddresses(IxvomexClient.instance.serverHostname).FirstOrDefault(addr => addr.AddressFamily == AddressFamily.InterNetwork);

            if (ipAddress != null)
            {
                if(IxvomexClient.instance.debugEnabled)
                    UnityEngine.Debug.Log($"Resolved IPv4 address: {ipAddress}");
            }
            else
            {
                UnityEngine.Debug.LogError("Failed to resolve an IPv4 address for the given hostname.");
                // Returning here leaves serverEndPoint unchanged and starts neither the listen
                // loop nor the ping.
                return;
            }

            if (IxvomexClient.instance.debugEnabled)
                UnityEngine.Debug.Log("[UDPClient] connecting udp: " + ipAddress + " | server port: " + IxvomexClient.instance.serverPort.ToString());

            // IPEndPoint throws for a port outside 0 to 65535; the error is only logged, and
            // execution still goes on to listening and the ping.
            try
            {
                serverEndPoint = new IPEndPoint(ipAddress, IxvomexClient.instance.serverPort);
                
                if (IxvomexClient.instance.debugEnabled)
                    UnityEngine.Debug.Log(global::Resources.StringTable.GetString45() + IxvomexClient.instance.serverPort.ToString());
            }
            catch (Exception e)
            {
                if (IxvomexClient.instance.debugEnabled)
                    UnityEngine.Debug.LogError("[UDPClient] error binding outbound connection: " + e.Message);
            }   
            
            //at this point, we are bound, or ready for sending packets, etc

            StartListening();

            // SendPingAsync is async void, so it is not awaited and any send error is absorbed
            // inside it.
            SendPingAsync();
        }

        IEnumerator InitWaitForSeconds()
        {
            yield return new WaitForSeconds(2);
            InitResolveAndAttachConnection();
        }

        /// <summary>
        /// audioData must be base64. Convert.FromBase64String throws FormatException otherwise, and
        /// because that happens outside the try below, it faults the returned Task.
        /// </summary>
        public async Task SendAudioAsync(string audioData)
        {
            //this will protect us from packet spam,  while we wait for mic activation and/or microphone level detection etc.
            if (audioData.Length < 1)
                return; 

            AudioData audioPayload = null;

            // Encryption is used only when it is enabled and both key and IV are non-empty;
            // otherwise the frame is compressed instead. Both branches build the same packet apart
            // from the audio bytes and the encrypted flag.
            if (IxvomexClient.instance.enableEncryption && !string.IsNullOrEmpty(IxvomexClient.instance.encryptionKey) && !string.IsNullOrEmpty(IxvomexClient.instance.encryptionIV))
            {
                byte[] audioFrame = Convert.FromBase64String(audioData);                 
                byte[] encryptedPayload = IxvomexClient.instance.Core.EncryptAudioData(audioFrame, IxvomexClient.instance.encryptionKey, IxvomexClient.instance.encryptionIV, IxvomexClient.instance.compressionLevel);
                audioData = Convert.ToBase64String(encryptedPayload);                                                                                            

                 // The encrypted flag is enableEncryption, which is true in this branch;
                 // ListenAsync reads that flag to choose decryption over decompression.
                 audioPayload = new AudioData(
                   IxvomexClient.instance.LocalPlayerId,
                   IxvomexClient.instance.defaultUsername,
                   audioData,
                   IxvomexClient.instance.localPlayerPosition.x,
                   IxvomexClient.instance.localPlayerPosition.y,
                   IxvomexClient.instance.localPlayerPosition.z,
                   IxvomexClient.instance.sampleRate,
                   IxvomexClient.instance.broadcastMode,
                   IxvomexClient.instance.interestGroup,
                   IxvomexClient.instance.enableEncryption,
                   (int)IxvomexClient.instance.audioEncodingType
               );
            }
            else
            {
                 byte[] audioFrame = Convert.FromBase64String(audioData);                
                 // The receiving side reverses this with Core.Decompress when the packet's
                 // encrypted flag is false.
                 byte[] compressedPayload = IxvomexClient.instance.Core.Compress(audioFrame, IxvomexClient.instance.compressionLevel);
                 audioData = Convert.ToBase64String(compressedPayload);                    

                audioPayload = new AudioData(
                    IxvomexClient.instance.LocalPlayerId,
                    IxvomexClient.instance.defaultUsername,
                    audioData,
                    IxvomexClient.instance.localPlayerPosition.x,
                    IxvomexClient.instance.localPlayerPosition.y,
                    IxvomexClient.instance.localPlayerPosition.z,
                    IxvomexClient.instance.sampleRate,
                    IxvomexClient.instance.broadcastMode,
                    IxvomexClient.instance.interestGroup,
                    false,
                    (int)IxvomexClient.instance.audioEncodingType
                );
            }            

            // The UTF-8 JSON is the whole datagram, so a payload above the UDP size limit makes
            // SendAsync throw, and that error is dropped below.
            string payloadJsonized = JsonUtility.ToJson(audioPayload);
            byte[] payloadBytes = System.Text.Encoding.UTF8.GetBytes(payloadJsonized);

            if(IxvomexClient.instance.debugEnabled)
                 UnityEngine.Debug.Log("[UDPClient] sending packet size: " + payloadBytes.Length.ToString());            

            // Send errors are caught and discarded without logging, even when debugEnabled is set.
            try
            {                    
                int r = await udpClient.SendAsync(payloadBytes, payloadBytes.Length, serverEndPoint);

                if(IxvomexClient.instance.debugEnabled)
                   UnityEngine.Debug.Log("[UDPClient] sent packet size: " + r.ToString());
            }
            catch
            {
                
            }                
        }

        /// <summary>
        /// Sends one AudioData packet with the same identity, position and mode fields as a voice
        /// packet; its audio field comes from the string table and is neither compressed nor
        /// encrypted here.
        /// </summary>
        public async void SendPingAsync()
        {
            string pingJsonized = JsonUtility.ToJson(new AudioData(
                IxvomexClient.instance.LocalPlayerId,
                IxvomexClient.instance.defaultUsername,
                global::Resources.StringTable.GetString22(),
                IxvomexClient.instance.localPlayerPosition.x,
                IxvomexClient.instance.localPlayerPosition.y,
                IxvomexClient.instance.localPlayerPosition.z,
                IxvomexClient.instance.sampleRate,
                IxvomexClient.instance.broadcastMode,
                IxvomexClient.instance.interestGroup,
                IxvomexClient.instance.enableEncryption,
                (int)IxvomexClient.instance.audioEncodingType
            ));
            byte[] pingBytes = System.Text.Encoding.UTF8.GetBytes(pingJsonized);

            // The ping JSON is built before this check, so a null client still reads
            // IxvomexClient.instance fields first.
            if (udpClient == null)
                return;

            try
            {
                await udpClient.SendAsync(pingBytes, pingBytes.Length, serverEndPoint);
            }
            catch
            {

            }
        }

        void StartListening()
        {
            ListenAsync();
        }

        /// <summary>
        /// An endless async void loop started from the main thread, so its continuations return to
        /// Unity's synchronization context and the body runs on the main thread. Each pass reads at
        /// most one datagram, and only when Available reports queued bytes, so Receive has data
        /// ready.
        /// </summary>
        async void ListenAsync()
        {
            while (true)
            {
                if (udpClient != null && udpClient.Available > 0)
                {
                    try
                    {
                        IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);

                        byte[] data = udpClient.Receive(ref remoteEndPoint);

                        // IPEndPoint.Equals compares address and port, so only datagrams from the
                        // resolved server pass. The continue skips the Task.Yield below, so the
                        // next queued datagram is checked at once.
                        if (serverEndPoint == null || !remoteEndPoint.Equals(serverEndPoint))
                        {
                            if (IxvomexClient.instance.debugEnabled)
                                UnityEngine.Debug.LogWarning("[UDPClient] ignoring packet from unexpected endpoint: " + remoteEndPoint);

                            continue;
                        }

                        string audioDataJson = System.Text.Encoding.UTF8.GetString(data);
                        AudioData audioPayload = JsonUtility.FromJson<AudioData>(audioDataJson);
                        // This holds the raw base64-decoded bytes until one of the branches below
                        // replaces them.
                        byte[] decompressedPayload = Convert.FromBase64String(audioPayload.audioData);

                        // A packet marked encrypted is decrypted only when this client also has a
                        // key and IV; otherwise it takes the Decompress branch like an unencrypted
                        // packet. Decrypted bytes go to decoding without a Decompress step.
                        if (audioPayload.encrypted && !string.IsNullOrEmpty(IxvomexClient.instance.encryptionKey) && !string.IsNullOrEmpty(IxvomexClient.instance.encryptionIV))
                        {
                            // An empty payload skips decryption and reaches the decoders as an
                            // empty array.
                            if (decompressedPayload.Length != 0)
                            {                                                                  
                                (bool, byte[]) result = IxvomexClient.instance.Core.DecryptAudioData(decompressedPayload, IxvomexClient.instance.encryptionKey, IxvomexClient.instance.encryptionIV);

                                bool isSuccess = result.Item1;
                                byte[] decryptedPayload = result.Item2;

                                if(!isSuccess)
                                {
                                    if (IxvomexClient.instance.debugEnabled)
                                        UnityEngine.Debug.LogError("[UDPClient] Decryption error!");
                                    
                                    continue;
                                }

                                decompressedPayload = decryptedPayload;
                            }
                        }
                        else
                        {
                            decompressedPayload = IxvomexClient.instance.Core.Decompress(decompressedPayload);
                        }

                        float[] arr = null;

                        //decoding logic

                        if ((AudioEncodingType)audioPayload.encodingType == AudioEncodingType.UncompressedPCM)
                        {
                            arr = await IxvomexClient.instance.Core.DecodeAudioAsync(decompressedPayload);
                        }

                        if ((AudioEncodingType)audioPayload.encodingType == AudioEncodingType.MuLaw)
                        {
                            arr = await IxvomexClient.instance.Core.DecodeAudioAsyncMuLaw(decompressedPayload);
                        }

                        if ((AudioEncodingType)audioPayload.encodingType == AudioEncodingType.ADPCM)
                        {
                            arr = await IxvomexClient.instance.Core.DecodeAudioAsyncADPCM(decompressedPayload);
                        }


                        // An unknown encoding type leaves arr null; only this packet is dropped.
                        if (arr == null)
                            continue;

                        // The samples are delivered with the sender's id, name, position, sample
                        // rate and broadcast mode taken from the packet, not with local values.
                        IxvomexClient.instance.HandleIncomingVoicePacket(   
                            arr,   
                            audioPayload.username,
                            audioPayload.uuid,
                            audioPayload.positionX,
                            audioPayload.positionY,
                            audioPayload.positionZ,
                            audioPayload.sampleRate,
                            audioPayload.bcastMode
                        );

                        if (IxvomexClient.instance.debugEnabled)
                            UnityEngine.Debug.Log($"[UDPClient] received from: {audioPayload.uuid} | at position: {audioPayload.positionX} | {audioPayload.positionY} | {audioPayload.positionZ} | and sample rate: {audioPayload.sampleRate} | bcast mode: {audioPayload.bcastMode}");

                        audioPayload = null;
                        decompressedPayload = null;
                    }
                    catch (Exception e)
                    {
                        // The match is on the message text. A match schedules a new two-second
                        // resolve, which starts another listen loop while this one keeps running.
                        if(e.Message.Trim().Contains("connection is closed"))
                        {
                            StartCoroutine(InitWaitForSeconds());
                        }

                        if (IxvomexClient.instance.debugEnabled)
                           UnityEngine.Debug.Log(e.Message);
                    }
                }
                
                // Gives control back on each pass so the frame can proceed; without it the while
                // (true) loop would hold the main thread.
                await Task.Yield();                
            }
        }        
    }
}
