/*
 * Carries voice packets between the local client and a server over one WebSocket. Outgoing base64
 * audio is encrypted or compressed, wrapped with the player's id, name, position and settings in
 * an AudioData JSON text message, and sent. Incoming text messages are reassembled, parsed,
 * decrypted or decompressed, decoded by codec and passed to
 * IxvomexClient.instance.HandleIncomingVoicePacket. The _webSocket field is shared by connect,
 * receive, send and close, and each reconnect replaces it with a new socket. Settings and codec
 * work all come from IxvomexClient.instance.
 */
using UnityEngine;
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using AOT;
using System.Collections;

namespace Ixvomex
{
    /// <summary>
    /// Unity component reached through the static instance field, which holds the last component
    /// whose Start ran.
    /// </summary>
    public class IxvomexWebSocketClient : MonoBehaviour
    {
        /// <summary>
        /// Created anew by each connect attempt and null until the first Connect, so the send
        /// methods check it before use.
        /// </summary>
        public ClientWebSocket _webSocket;

        /// <summary>
        /// Parsed with new Uri on every connect attempt; a value that fails to parse throws inside
        /// the connect try and is only logged.
        /// </summary>
        public string WSSSocketUrl;

        public static IxvomexWebSocketClient instance;

        /// <summary>
        /// HandleMessage has this signature so it can be registered as a native callback.
        /// </summary>
        private delegate void MessageCallback(int id, string message);

        public void Start()
        {
            // Callers reach Connect and SendText through instance, which stays null until this
            // runs.
            instance = this;
        }

        //Example use: IxvomexWebSocketClient.instance.Connect();
        public void Connect()
        {
            // Returns at once; the handshake and the receive loop that follows it complete
            // asynchronously.
            ConnectAsync2();
        }

        //Example use: IxvomexWebSocketClient.instance.SendText("Hello from Unity!");
        public void SendText(string message)
        {
            SendAsync2(message);
        }

        /// <summary>
        /// Turns one JSON AudioData message into samples for playback. The payload is
        /// base64-decoded, then decrypted when the packet is flagged encrypted and key, IV and
        /// payload are all present; any other packet takes the Decompress path. The encodingType
        /// value picks one of three decoders, and a value matching none of them leaves decodedAudio
        /// null, so the packet is dropped. The attribute lets it serve as an AOT native callback;
        /// Receive calls it with id 0. Any exception, such as bad JSON or base64, is swallowed so
        /// one bad packet does not stop the receive loop.
        /// </summary>
        [AOT.MonoPInvokeCallback(typeof(MessageCallback))]
        public static void HandleMessage(int instanceId, string message)
        {
            try
            {
                if (IxvomexClient.instance.debugEnabled) Debug.Log($"Client {instanceId} - Received message: {message}");

                AudioData audioData = JsonUtility.FromJson<AudioData>(message);

                byte[] encodedAudio = Convert.FromBase64String(audioData.audioData);

                if (audioData.encrypted && !string.IsNullOrEmpty(IxvomexClient.instance.encryptionKey) && !string.IsNullOrEmpty(IxvomexClient.instance.encryptionIV) && !string.IsNullOrEmpty(audioData.audioData))
                {
                    var decryptResult = IxvomexClient.instance.Core.DecryptAudioData(encodedAudio, IxvomexClient.instance.encryptionKey, IxvomexClient.instance.encryptionIV);
                    bool isDecrypt = decryptResult.Item1;
                    byte[] decryptAudio = decryptResult.Item2;
                    // A failed decryption drops only this packet.
                    if (!isDecrypt)
                    {
                        if (IxvomexClient.instance.debugEnabled) Debug.LogError("Decryption Error!");
                        return;
                    }
                    encodedAudio = decryptAudio;
                }
                else
                {
                    // This mirrors the else branch of SendAudio, which compresses every packet it
                    // does not encrypt.
                    encodedAudio = IxvomexClient.instance.Core.Decompress(encodedAudio);
                }

                float[] decodedAudio = null;

                //Check which Codec used
                if ((AudioEncodingType)audioData.encodingType == AudioEncodingType.UncompressedPCM) decodedAudio = IxvomexClient.instance.Core.DecodeAudio(encodedAudio);
                if ((AudioEncodingType)audioData.encodingType == AudioEncodingType.MuLaw) decodedAudio = IxvomexClient.instance.Core.DecodeAudioMuLaw(encodedAudio);
                if ((AudioEncodingType)audioData.encodingType == AudioEncodingType.ADPCM) decodedAudio = IxvomexClient.instance.Core.DecodeAudioADPCM(encodedAudio);

                if (decodedAudio is null) return;

                if (IxvomexClient.instance != null)
                {
                    IxvomexClient.instance.HandleIncomingVoicePacket(decodedAudio, audioData.username, audioData.uuid, audioData.positionX, audioData.positionY, audioData.positionZ, audioData.sampleRate, audioData.bcastMode);
                    if (IxvomexClient.instance.debugEnabled) Debug.Log($"Player {audioData.uuid} : {audioData.positionX}, {audioData.positionY}, {audioData.positionZ}, {audioData.sampleRate} - Broadcast: {audioData.bcastMode}");
                }
            }
            catch { }
        }

        private async void ConnectAsync2()
        {
            _webSocket = new ClientWebSocket();

            try
            {
                // Receive starts only after the handshake succeeds, and it is not awaited, so this
                // method ends while the loop keeps running.
                await _webSocket.ConnectAsync(new Uri(WSSSocketUrl), CancellationToken.None);
                if (IxvomexClient.instance.debugEnabled) Debug.Log("Connected to WebSocket server.");

                Receive();
            }
            catch (Exception ex)
            {
                if (IxvomexClient.instance.debugEnabled) Debug.LogError($"WebSocket Connection Exception: {ex.Message}" + " : " + WSSSocketUrl);
                // Only an upgrade failure or a timeout schedules a retry after 3 seconds. Any
                // other connect error leaves the client disconnected until Connect is called
                // again.
                if (ex.Message.ToLower().Contains("websocket upgrade failed"))
                {
                    StartCoroutine(Reconnect(3.0f));
                }
                else if (ex.Message.ToLower().Contains("connection timed out"))
                {
                    StartCoroutine(Reconnect(3.0f));
                }
            }
        }

        private async void Receive()
        {
            // A message larger than the buffer arrives over several reads. For example, a
            // 10,000-byte message takes at least three reads (4096, 4096, 1808), and its text is
            // accumulated until EndOfMessage.
            byte[] buffer = new byte[4096];
            StringBuilder messageBuilder = new StringBuilder();

            try
            {
                while (_webSocket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult result = await _webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    // Binary frames are skipped. A close frame moves the state out of Open, which
                    // ends the loop.
                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        messageBuilder.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));

                        if (result.EndOfMessage)
                        {
                            string message = messageBuilder.ToString();
                            if (IxvomexClient.instance.debugEnabled) Debug.Log("Received: " + message);
                            HandleMessage(0, message);
                            // Cleared only after a complete message, so the next message starts
                            // from empty text.
                            messageBuilder.Clear();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (IxvomexClient.instance.debugEnabled) Debug.LogError($"WebSocket Receive Exception: {ex.Message}");
                // Only this socket error triggers a reconnect; other receive failures end the loop
                // and leave the client disconnected.
                if (ex.Message.Contains("A non-blocking socket operation could not be completed immediately"))
                {
                    StartCoroutine(Reconnect(3.0f));
                }
            }
        }

        /// <summary>
        /// Sends the whole string as one final text frame. SendAudio and SendSilence check for an
        /// open socket first, while SendText relies on this catch.
        /// </summary>
        public async void SendAsync2(string message)
        {
            byte[] messageBytes = Encoding.UTF8.GetBytes(message);
            ArraySegment<byte> segment = new ArraySegment<byte>(messageBytes);
            try
            {
                await _webSocket.SendAsync(segment, WebSocketMessageType.Text, true, CancellationToken.None);
                if (IxvomexClient.instance.debugEnabled) Debug.Log("Sent: " + message);
            }
            catch (Exception ex)
            {
                if (IxvomexClient.instance.debugEnabled) Debug.LogError($"WebSocket Send Exception: {ex.Message}");
                if (ex.Message.Contains("A non-blocking socket operation could not be completed immediately"))
                {
                    StartCoroutine(Reconnect(3.0f));
                }
            }
        }

        /// <summary>
        /// The close is started without waiting for it to finish. After delay seconds,
        /// ConnectAsync2 builds a fresh socket and restarts Receive if the connection succeeds.
        /// </summary>
        private IEnumerator Reconnect(float delay)
        {
            CloseConnection();
            Debug.Log("Attempting to reconnect...");
            yield return new WaitForSeconds(delay);
            ConnectAsync2();
        }

        private void OnApplicationQuit()
        {
            CloseConnection();
        }

        /// <summary>
        /// Performs a normal-closure handshake, then disposes the socket. Errors are ignored,
        /// including a close on a socket that never opened, and the field keeps the disposed
        /// object.
        /// </summary>
        private async void CloseConnection()
        {
            if (_webSocket != null)
            {
                try
                {
                    await _webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing WebSocket", CancellationToken.None);
                    _webSocket.Dispose();
                    Debug.Log("WebSocket closed successfully.");
                }
                catch { }
            }
        }

        /// <summary>
        /// Expects serializedData to be base64 of codec-encoded audio, and an empty string returns
        /// before any work. The bytes are encrypted or compressed, re-encoded as base64, and
        /// wrapped with position, sample rate, broadcast mode, interest group and codec type.
        /// </summary>
        public void SendAudio(string serializedData)
        {
            if (IxvomexClient.instance.debugEnabled) Debug.Log($"Sent serializedData: {serializedData}");
            if (serializedData.Length < 1) return;
            AudioData messageToSend = null;
            // The sender encrypts only when enableEncryption is set and both key and IV are
            // non-empty; otherwise it compresses and flags the packet as not encrypted.
            if (IxvomexClient.instance.enableEncryption && !string.IsNullOrEmpty(IxvomexClient.instance.encryptionKey) && !string.IsNullOrEmpty(IxvomexClient.instance.encryptionIV))
            {
                //Encrypt Audio
                byte[] encodedData = Convert.FromBase64String(serializedData);
                serializedData = Convert.ToBase64String(IxvomexClient.instance.Core.EncryptAudioData(encodedData, IxvomexClient.instance.encryptionKey, IxvomexClient.instance.encryptionIV, IxvomexClient.instance.compressionLevel));
                messageToSend = new AudioData(IxvomexClient.instance.LocalPlayerId, IxvomexClient.instance.defaultUsername, serializedData, IxvomexClient.instance.localPlayerPosition.x, IxvomexClient.instance.localPlayerPosition.y, IxvomexClient.instance.localPlayerPosition.z, IxvomexClient.instance.sampleRate, IxvomexClient.instance.broadcastMode, IxvomexClient.instance.interestGroup, IxvomexClient.instance.enableEncryption, (int)IxvomexClient.instance.audioEncodingType);
            }
            else
            {
                //Compress Audio
                byte[] encodedData = Convert.FromBase64String(serializedData);
                serializedData = Convert.ToBase64String(IxvomexClient.instance.Core.Compress(encodedData, IxvomexClient.instance.compressionLevel));
                messageToSend = new AudioData(IxvomexClient.instance.LocalPlayerId, IxvomexClient.instance.defaultUsername, serializedData, IxvomexClient.instance.localPlayerPosition.x, IxvomexClient.instance.localPlayerPosition.y, IxvomexClient.instance.localPlayerPosition.z, IxvomexClient.instance.sampleRate, IxvomexClient.instance.broadcastMode, IxvomexClient.instance.interestGroup, false, (int)IxvomexClient.instance.audioEncodingType);
            }

            string jsonString = JsonUtility.ToJson(messageToSend);
            byte[] bytes = Encoding.UTF8.GetBytes(jsonString);
            if (IxvomexClient.instance.debugEnabled) Debug.Log("SendSerializedData Size:" + bytes.Length);
            // When the socket is not open the packet is dropped without retry, though the byte
            // count below is still logged.
            if (_webSocket != null && _webSocket.State == WebSocketState.Open)
            {
                SendAsync2(jsonString);
            }

            if (IxvomexClient.instance.debugEnabled) Debug.Log("Sent bytes: " + bytes.Length);
        }

        /// <summary>
        /// Heartbeat that sends the player's current position and settings with an empty audio
        /// payload, skipping compression and encryption.
        /// </summary>
        public void SendSilence()
        {
            if (IxvomexClient.instance.debugEnabled) Debug.Log("Sent Heartbeat");

            string serializedData = "";

            string jsonString = JsonUtility.ToJson(new AudioData(IxvomexClient.instance.LocalPlayerId, IxvomexClient.instance.defaultUsername, serializedData, IxvomexClient.instance.localPlayerPosition.x, IxvomexClient.instance.localPlayerPosition.y, IxvomexClient.instance.localPlayerPosition.z, IxvomexClient.instance.sampleRate, IxvomexClient.instance.broadcastMode, IxvomexClient.instance.interestGroup, IxvomexClient.instance.enableEncryption, (int)IxvomexClient.instance.audioEncodingType));

            byte[] bytes = Encoding.UTF8.GetBytes(jsonString);

            if (_webSocket != null && _webSocket.State == WebSocketState.Open)
            {
                SendAsync2(jsonString);
            }

            if (IxvomexClient.instance.debugEnabled) Debug.Log("Sent bytes: " + bytes.Length);
        }
    }
}
