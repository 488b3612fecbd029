#!/usr/bin/env python3
"""Stand-in for the XPPluginLink X-Plane plugin, which runs inside X-Plane, a host program not to be
had here. Like the plugin, it sends one JSON frame (camelCase keys, as XPlanePluginFrameParser reads
them) as one UDP datagram to the bridge's X-Plane port every 100 ms, until stopped. The frame file is
re-read before every send, so its values can be changed while it runs.

    python3 stubs/xplane/xpplugin.py [frame.json] [port]
"""
import socket
import sys
import time
from pathlib import Path

frame_file = Path(sys.argv[1] if len(sys.argv) > 1 else Path(__file__).with_name("frame.json"))
port = int(sys.argv[2]) if len(sys.argv) > 2 else 49100

with socket.socket(socket.AF_INET, socket.SOCK_DGRAM) as sender:
    try:
        while True:
            sender.sendto(frame_file.read_bytes(), ("127.0.0.1", port))
            time.sleep(0.1)
    except KeyboardInterrupt:
        pass
