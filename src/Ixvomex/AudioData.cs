using System;

namespace Ixvomex
{
    /// <summary>
    /// One voice packet as it goes over the wire in JSON: the sender, its position and settings,
    /// and the encoded, compressed or encrypted audio as Base64 text.
    /// </summary>
    [Serializable]
    public class AudioData
    {
        public string uuid;
        public string username;
        public string audioData;
        public float positionX;
        public float positionY;
        public float positionZ;
        public int sampleRate;
        public bool bcastMode;
        public string interestGroup;
        public bool encrypted;
        public int encodingType;

        public AudioData(string uuid, string username, string audioData, float positionX, float positionY, float positionZ, int sampleRate, bool bcastMode, string interestGroup, bool encrypted, int encodingType)
        {
            this.uuid = uuid;
            this.username = username;
            this.audioData = audioData;
            this.positionX = positionX;
            this.positionY = positionY;
            this.positionZ = positionZ;
            this.sampleRate = sampleRate;
            this.bcastMode = bcastMode;
            this.interestGroup = interestGroup;
            this.encrypted = encrypted;
            this.encodingType = encodingType;
        }
    }
}
