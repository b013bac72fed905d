# Stand-in for the game's native client, which can't be had here: it prints its process id and the
# ready line that the launcher waits for, plays for a few seconds, then ends with the exit code in
# REVIVAL_STANDIN_CLIENT_EXIT (0 by default; 24 asks the launcher to host a game).
import os, sys, time


def play(role, exit_variable):
    print("Native client PID: %d" % os.getpid())
    print("Private unified native menu is ready.")
    print("Stand-in %s is playing%s." % (role, " with local bots" if "--local-bots" in sys.argv else ""))
    # Longer than the launcher's five-second wait for a game window, so the launcher hides.
    time.sleep(6)
    code = int(os.environ.get(exit_variable, "0"))
    print("Stand-in %s exits with %d." % (role, code))
    sys.exit(code)


if __name__ == "__main__":
    play("client", "REVIVAL_STANDIN_CLIENT_EXIT")
