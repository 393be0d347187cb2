// Stand-in for a Minecraft server jar, used by ELTARO's tests and tries. It is not Minecraft:
// it reads server.properties, prints log lines in the server's format, answers "list", "say"
// and "stop" on stdin, and answers the status ping and login start on server-port.
// Build: javac -d out MinecraftServer.java && jar cfe server.jar MinecraftServer -C out .

import java.io.*;
import java.net.*;
import java.nio.charset.StandardCharsets;
import java.nio.file.*;
import java.time.LocalTime;
import java.time.format.DateTimeFormatter;
import java.util.*;

public class MinecraftServer {
    static final String VERSION = "1.21.4";
    static final int PROTOCOL = 769;
    static final List<String> players = Collections.synchronizedList(new ArrayList<>());
    static int maxPlayers = 20;
    static String motd = "A Minecraft Server";
    static ServerSocket listener;

    public static void main(String[] args) throws Exception {
        long start = System.nanoTime();
        Properties props = new Properties();
        Path file = Paths.get("server.properties");
        if (Files.exists(file)) {
            try (Reader r = Files.newBufferedReader(file, StandardCharsets.UTF_8)) { props.load(r); }
        }
        int port = Integer.parseInt(props.getProperty("server-port", "25565").trim());
        maxPlayers = Integer.parseInt(props.getProperty("max-players", "20").trim());
        motd = props.getProperty("motd", motd);

        log("Starting minecraft server version " + VERSION);
        log("Starting Minecraft server on *:" + port);
        listener = new ServerSocket();
        listener.bind(new InetSocketAddress(InetAddress.getLoopbackAddress(), port));
        Thread accept = new Thread(MinecraftServer::acceptLoop);
        accept.setDaemon(true);
        accept.start();
        log(String.format(Locale.ROOT, "Done (%.3fs)! For help, type \"help\"", (System.nanoTime() - start) / 1e9));

        // The console is read in the JVM's default charset (-Dfile.encoding), as a server's console is.
        BufferedReader in = new BufferedReader(new InputStreamReader(System.in));
        String line;
        while ((line = in.readLine()) != null) {
            line = line.trim();
            if (line.equals("stop")) break;
            if (line.equals("list")) {
                synchronized (players) {
                    log("There are " + players.size() + " of a max of " + maxPlayers + " players online: " + String.join(", ", players));
                }
            } else if (line.startsWith("say ")) {
                log("[Server] " + line.substring(4));
            } else if (!line.isEmpty()) {
                log("Unknown or incomplete command, see below for error");
            }
        }
        log("Stopping the server");
        listener.close();
        System.exit(0);
    }

    static void log(String message) {
        System.out.println("[" + LocalTime.now().format(DateTimeFormatter.ofPattern("HH:mm:ss")) + " INFO]: " + message);
        System.out.flush();
    }

    static void acceptLoop() {
        while (true) {
            try {
                Socket s = listener.accept();
                Thread t = new Thread(() -> handle(s));
                t.setDaemon(true);
                t.start();
            } catch (IOException e) {
                return;
            }
        }
    }

    static void handle(Socket socket) {
        String player = null;
        try (Socket s = socket) {
            DataInputStream in = new DataInputStream(new BufferedInputStream(s.getInputStream()));
            OutputStream out = s.getOutputStream();
            DataInputStream hs = packet(in);
            if (readVarInt(hs) != 0) return;
            readVarInt(hs);          // protocol
            readString(hs);          // address
            hs.readUnsignedShort();  // port
            int next = readVarInt(hs);
            if (next == 1) {
                while (true) {
                    DataInputStream p = packet(in);
                    int id = readVarInt(p);
                    if (id == 0) send(out, 0, stringBytes(statusJson()));
                    else if (id == 1) {
                        ByteArrayOutputStream b = new ByteArrayOutputStream();
                        new DataOutputStream(b).writeLong(p.readLong());
                        send(out, 1, b.toByteArray());
                        return;
                    }
                }
            } else if (next == 2) {
                DataInputStream p = packet(in);
                if (readVarInt(p) != 0) return;
                player = readString(p);
                players.add(player);
                log(player + " joined the game");
                while (in.read() >= 0) { }
            }
        } catch (IOException e) {
            // the client went away
        } finally {
            if (player != null) {
                players.remove(player);
                log(player + " left the game");
            }
        }
    }

    static String statusJson() {
        StringBuilder sample = new StringBuilder();
        synchronized (players) {
            for (String p : players) {
                if (sample.length() > 0) sample.append(',');
                String id = UUID.nameUUIDFromBytes(("OfflinePlayer:" + p).getBytes(StandardCharsets.UTF_8)).toString();
                sample.append("{\"name\":").append(quote(p)).append(",\"id\":\"").append(id).append("\"}");
            }
            return "{\"version\":{\"name\":" + quote(VERSION) + ",\"protocol\":" + PROTOCOL + "},"
                + "\"players\":{\"max\":" + maxPlayers + ",\"online\":" + players.size() + ",\"sample\":[" + sample + "]},"
                + "\"description\":{\"text\":" + quote(motd) + "}}";
        }
    }

    static String quote(String s) {
        StringBuilder b = new StringBuilder("\"");
        for (char c : s.toCharArray()) {
            if (c == '"' || c == '\\') b.append('\\').append(c);
            else if (c < 0x20) b.append(String.format("\\u%04x", (int) c));
            else b.append(c);
        }
        return b.append('"').toString();
    }

    static DataInputStream packet(DataInputStream in) throws IOException {
        byte[] data = new byte[readVarInt(in)];
        in.readFully(data);
        return new DataInputStream(new ByteArrayInputStream(data));
    }

    static void send(OutputStream out, int id, byte[] body) throws IOException {
        ByteArrayOutputStream p = new ByteArrayOutputStream();
        writeVarInt(p, id);
        p.write(body);
        ByteArrayOutputStream framed = new ByteArrayOutputStream();
        writeVarInt(framed, p.size());
        p.writeTo(framed);
        out.write(framed.toByteArray());
        out.flush();
    }

    static int readVarInt(DataInputStream in) throws IOException {
        int value = 0, shift = 0, b;
        do {
            b = in.readUnsignedByte();
            value |= (b & 0x7F) << shift;
            shift += 7;
        } while ((b & 0x80) != 0 && shift < 35);
        return value;
    }

    static void writeVarInt(OutputStream out, int value) throws IOException {
        while ((value & ~0x7F) != 0) {
            out.write((value & 0x7F) | 0x80);
            value >>>= 7;
        }
        out.write(value);
    }

    static String readString(DataInputStream in) throws IOException {
        byte[] b = new byte[readVarInt(in)];
        in.readFully(b);
        return new String(b, StandardCharsets.UTF_8);
    }

    static byte[] stringBytes(String s) throws IOException {
        byte[] b = s.getBytes(StandardCharsets.UTF_8);
        ByteArrayOutputStream out = new ByteArrayOutputStream();
        writeVarInt(out, b.length);
        out.write(b);
        return out.toByteArray();
    }
}
