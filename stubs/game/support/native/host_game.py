# Stand-in for the game's hosting script: the stand-in client as a host, ending with the exit code in
# REVIVAL_STANDIN_HOST_EXIT (0 by default; 25 asks the launcher for a local bot test).
import os, sys

sys.dont_write_bytecode = True
sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
from demo import play

play("host", "REVIVAL_STANDIN_HOST_EXIT")
