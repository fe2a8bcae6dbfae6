// Replacement for Unity Transport (the UdpNetworkDriver API, with the parts of Unity.Collections and
// Unity.Jobs it needs), not Unity's code: a small working driver over real UDP sockets, with only the
// members the server calls. Its own wire format, not Unity's: every datagram starts with one byte,
// 0 connect, 1 data (the payload follows), 2 disconnect.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Unity.Collections;
using Unity.Jobs;

namespace Unity.Networking.Transport
{
    public struct NetworkDataStreamParameter
    {
        public int size;
    }

    public struct NetworkConfigParameter
    {
        public int disconnectTimeoutMS;
    }

    public struct NetworkEndPoint
    {
        public ushort Port;

        public static NetworkEndPoint AnyIpv4 => new NetworkEndPoint();
    }

    public struct NetworkEvent
    {
        /// <summary>
        /// There is no Connect member, unlike Unity's enum; here new connections come only from
        /// Accept.
        /// </summary>
        public enum Type
        {
            Empty,
            Data,
            Disconnect
        }
    }

    // default is no connection
    public readonly record struct NetworkConnection(int InternalId)
    {
        public bool IsCreated => InternalId != 0;

        public int Send(UdpNetworkDriver driver, DataStreamWriter writer)
        {
            return driver.Send(this, writer);
        }
    }

    public class UdpNetworkDriver : IDisposable
    {
        const byte Connect = 0, Data = 1, Disconnect = 2;

        class Peer
        {
            public NetworkConnection Connection;
            public EndPoint Address;
            public long LastHeardMS;
            public readonly Queue<(NetworkEvent.Type, byte[])> Events = new Queue<(NetworkEvent.Type, byte[])>();
        }

        readonly byte[] mBuffer;
        /// <summary>
        /// Without a NetworkConfigParameter this stays 0, unlike Unity's 30-second default, so a
        /// peer is dropped at almost any update in which it sent nothing.
        /// </summary>
        readonly int mDisconnectTimeoutMS;
        Socket mSocket;
        bool mListening;
        int mLastId;
        readonly Dictionary<EndPoint, Peer> mPeersByAddress = new Dictionary<EndPoint, Peer>();
        readonly Dictionary<NetworkConnection, Peer> mPeers = new Dictionary<NetworkConnection, Peer>();
        readonly Queue<NetworkConnection> mAccepted = new Queue<NetworkConnection>();

        public UdpNetworkDriver(params object[] parameters)
        {
            foreach (object parameter in parameters)
            {
                if (parameter is NetworkDataStreamParameter stream)
                {
                    mBuffer = new byte[stream.size];
                }
                else if (parameter is NetworkConfigParameter config)
                {
                    mDisconnectTimeoutMS = config.disconnectTimeoutMS;
                }
            }
        }

        // 0, or non-zero when the port can't be bound
        public int Bind(NetworkEndPoint endpoint)
        {
            mSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                mSocket.Bind(new IPEndPoint(IPAddress.Any, endpoint.Port));
                return 0;
            }
            catch (SocketException e)
            {
                mSocket.Dispose();
                mSocket = null;
                return (int)e.SocketErrorCode;
            }
        }

        public void Listen()
        {
            mListening = true;
        }

        // Reads every datagram waiting, and drops the connections silent for too long
        public JobHandle ScheduleUpdate()
        {
            long now = Environment.TickCount64;
            while (mSocket != null && mSocket.Available > 0)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int length = mSocket.ReceiveFrom(mBuffer, ref from);
                if (length == 0)
                {
                    continue;
                }
                mPeersByAddress.TryGetValue(from, out Peer peer);

                // A connect gets no reply in this stub, whereas Unity's driver answers a
                // connection request with an accept message.
                if (mBuffer[0] == Connect && peer == null && mListening)
                {
                    peer = new Peer { Connection = new NetworkConnection(++mLastId), Address = from };
                    mPeersByAddress.Add(from, peer);
                    mPeers.Add(peer.Connection, peer);
                    mAccepted.Enqueue(peer.Connection);
                }
                else if (mBuffer[0] == Data && peer != null)
                {
                    peer.Events.Enqueue((NetworkEvent.Type.Data, mBuffer[1..length]));
                }
                else if (mBuffer[0] == Disconnect && peer != null)
                {
                    Drop(peer);
                }

                if (peer != null)
                {
                    peer.LastHeardMS = now;
                }
            }

            foreach (Peer peer in mPeersByAddress.Values.ToArray())
            {
                if (now - peer.LastHeardMS > mDisconnectTimeoutMS)
                {
                    Drop(peer);
                }
            }
            return default(JobHandle);
        }

        void Drop(Peer peer)
        {
            mPeersByAddress.Remove(peer.Address);
            peer.Events.Enqueue((NetworkEvent.Type.Disconnect, new byte[0]));
        }

        // The next new connection, else default
        public NetworkConnection Accept()
        {
            return mAccepted.Count > 0 ? mAccepted.Dequeue() : default(NetworkConnection);
        }

        public NetworkEvent.Type PopEventForConnection(NetworkConnection connection, out DataStreamReader stream)
        {
            stream = default(DataStreamReader);
            if (!mPeers.TryGetValue(connection, out Peer peer) || peer.Events.Count == 0)
            {
                return NetworkEvent.Type.Empty;
            }

            (NetworkEvent.Type type, byte[] data) = peer.Events.Dequeue();
            if (type == NetworkEvent.Type.Disconnect)
            {
                mPeers.Remove(connection);
            }
            stream = new DataStreamReader(data);
            return type;
        }

        internal int Send(NetworkConnection connection, DataStreamWriter writer)
        {
            if (!mPeers.TryGetValue(connection, out Peer peer))
            {
                return -1;
            }
            byte[] datagram = new byte[writer.Length + 1];
            datagram[0] = Data;
            writer.CopyTo(datagram, 1);
            return mSocket.SendTo(datagram, peer.Address);
        }

        public void Dispose()
        {
            mSocket?.Dispose();
        }
    }

    // Writing past the capacity throws, as Unity's writer does
    public class DataStreamWriter : IDisposable
    {
        readonly byte[] mData;

        public int Length { get; private set; }

        /// <summary>
        /// The allocator is ignored here because the bytes live in a managed array; Unity's writer
        /// allocates native memory with it.
        /// </summary>
        public DataStreamWriter(int capacity, Allocator allocator)
        {
            mData = new byte[capacity];
        }

        public void Write(int value)
        {
            Write(BitConverter.GetBytes(value));
        }

        public void Write(uint value)
        {
            Write(BitConverter.GetBytes(value));
        }

        public void Write(float value)
        {
            Write(BitConverter.GetBytes(value));
        }

        public void Write(byte[] value)
        {
            if (Length + value.Length > mData.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(value), "Writing past the writer's capacity");
            }
            value.CopyTo(mData, Length);
            Length += value.Length;
        }

        internal void CopyTo(byte[] destination, int index)
        {
            Array.Copy(mData, 0, destination, index, Length);
        }

        /// <summary>
        /// There is nothing to release here, unlike Unity's writer, whose Dispose frees its native
        /// buffer.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public struct DataStreamReader
    {
        // The read offset
        public struct Context
        {
            internal int mOffset;
        }

        readonly byte[] mData;

        internal DataStreamReader(byte[] data)
        {
            mData = data;
        }

        public int ReadInt(ref Context context)
        {
            context.mOffset += 4;
            return BitConverter.ToInt32(mData, context.mOffset - 4);
        }

        public uint ReadUInt(ref Context context)
        {
            context.mOffset += 4;
            return BitConverter.ToUInt32(mData, context.mOffset - 4);
        }

        public float ReadFloat(ref Context context)
        {
            context.mOffset += 4;
            return BitConverter.ToSingle(mData, context.mOffset - 4);
        }
    }
}

namespace Unity.Collections
{
    public enum Allocator
    {
        Temp,
        Persistent
    }

    public class NativeList<T> : List<T>, IDisposable where T : struct
    {
        public NativeList(int capacity, Allocator allocator) : base(capacity)
        {
        }

        public int Length => Count;

        public void Dispose()
        {
            // Dispose only clears the list, which stays usable afterwards; Unity's NativeList
            // frees its memory.
            Clear();
        }
    }
}

namespace Unity.Jobs
{
    // The driver's update runs at once, so there is nothing left to complete
    public struct JobHandle
    {
        public void Complete()
        {
        }
    }
}
