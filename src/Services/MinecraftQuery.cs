using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace ELTARO.Services
{
    /// <summary>一次状态查询的结果；Ok 为 false 时 Error 说明原因。</summary>
    public class WorldStatus
    {
        public bool Ok { get; set; }
        public int Online { get; set; }
        public int Max { get; set; }
        public List<string> Players { get; set; } = new List<string>();
        public string Version { get; set; }
        public string Error { get; set; }
    }

    /// <summary>
    /// Minecraft 的状态查询（Server List Ping）：向 127.0.0.1:port 发送握手（next state 1）与状态请求，
    /// 读取 JSON 形式的状态。任何失败都只反映在返回值里，不抛出异常。
    /// </summary>
    public static class MinecraftQuery
    {
        public static async Task<WorldStatus> QueryAsync(int port, int timeoutMs)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    Task<WorldStatus> work = QueryCoreAsync(client, port);
                    if (await Task.WhenAny(work, Task.Delay(timeoutMs)).ConfigureAwait(false) != work)
                        return new WorldStatus { Error = "等待世界响应超时（" + timeoutMs + " 毫秒）" };
                    return await work.ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                return new WorldStatus { Error = "无法读取世界状态：" + ex.Message };
            }
        }

        static async Task<WorldStatus> QueryCoreAsync(TcpClient client, int port)
        {
            await client.ConnectAsync(IPAddress.Loopback, port).ConfigureAwait(false);
            var stream = client.GetStream();

            var handshake = new MemoryStream();
            WriteVarInt(handshake, 0);
            WriteVarInt(handshake, -1);                 // 协议号：状态查询不关心
            byte[] host = Encoding.UTF8.GetBytes("127.0.0.1");
            WriteVarInt(handshake, host.Length);
            handshake.Write(host, 0, host.Length);
            handshake.WriteByte((byte)(port >> 8));
            handshake.WriteByte((byte)port);
            WriteVarInt(handshake, 1);                  // next state：状态
            var request = new MemoryStream();
            WritePacket(request, handshake.ToArray());
            WritePacket(request, new byte[] { 0 });     // 状态请求
            byte[] bytes = request.ToArray();
            await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);

            byte[] packet = await ReadExactAsync(stream, await ReadVarIntAsync(stream).ConfigureAwait(false)).ConfigureAwait(false);
            var body = new MemoryStream(packet);
            if (await ReadVarIntAsync(body).ConfigureAwait(false) != 0) throw new InvalidDataException("不是状态响应。");
            int length = await ReadVarIntAsync(body).ConfigureAwait(false);
            string json = Encoding.UTF8.GetString(packet, (int)body.Position, length);

            var root = Json.Parse(json);
            var players = Json.Get(root, "players");
            var status = new WorldStatus
            {
                Ok = true,
                Version = Json.Str(Json.Get(root, "version"), "name"),
                Online = ToInt(Json.Str(players, "online")),
                Max = ToInt(Json.Str(players, "max"))
            };
            var sample = Json.Get(players, "sample") as IList;
            if (sample != null)
                foreach (var p in sample)
                {
                    string name = Json.Str(p, "name");
                    if (!string.IsNullOrEmpty(name)) status.Players.Add(name);
                }
            return status;
        }

        static int ToInt(string s)
        {
            int v;
            return int.TryParse(s, out v) ? v : 0;
        }

        static void WritePacket(Stream s, byte[] body)
        {
            WriteVarInt(s, body.Length);
            s.Write(body, 0, body.Length);
        }

        static void WriteVarInt(Stream s, int value)
        {
            uint v = (uint)value;
            while ((v & ~0x7Fu) != 0)
            {
                s.WriteByte((byte)((v & 0x7F) | 0x80));
                v >>= 7;
            }
            s.WriteByte((byte)v);
        }

        static async Task<int> ReadVarIntAsync(Stream s)
        {
            int value = 0, shift = 0, b;
            do
            {
                b = (await ReadExactAsync(s, 1).ConfigureAwait(false))[0];
                value |= (b & 0x7F) << shift;
                shift += 7;
            } while ((b & 0x80) != 0 && shift < 35);
            return value;
        }

        static async Task<byte[]> ReadExactAsync(Stream s, int count)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = await s.ReadAsync(buffer, read, count - read).ConfigureAwait(false);
                if (n == 0) throw new EndOfStreamException("连接已被对方关闭。");
                read += n;
            }
            return buffer;
        }
    }
}
