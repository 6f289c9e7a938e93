// Stand-in for the Minecraft 1.12.2 Forge game (not available on this machine), for this project.
// Prints the launch values it was given, appends them to <gameDir>/logs/latest.log, then waits until killed.
import java.io.File;
import java.io.FileWriter;
import java.io.IOException;

public class StandInGame {
    public static void main(String[] args) throws IOException, InterruptedException {
        String user = arg(args, "--username"), uuid = arg(args, "--uuid");
        String server = arg(args, "--server"), port = arg(args, "--port");
        String gameDir = arg(args, "--gameDir");
        long maxMb = Runtime.getRuntime().maxMemory() / (1024 * 1024);
        String line = "StandInGame started: username=" + user + " uuid=" + uuid + " server=" + server
                + " port=" + port + " maxMemoryMb=" + maxMb;
        System.out.println(line);

        File logs = new File(gameDir == null ? "." : gameDir, "logs");
        logs.mkdirs();
        try (FileWriter w = new FileWriter(new File(logs, "latest.log"), true)) {
            w.write(line + System.lineSeparator());
        }

        while (true) {
            Thread.sleep(60_000);
        }
    }

    private static String arg(String[] args, String name) {
        for (int i = 0; i + 1 < args.length; i++) {
            if (args[i].equals(name)) return args[i + 1];
        }
        return null;
    }
}
