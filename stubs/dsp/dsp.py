#!/usr/bin/env python3
"""Stand-in for the DSP's XML-RPC daemon, a device that can't be had here. It listens on 127.0.0.1 at
the port named on its command line, prints every call it gets, answers getVersion with a version
string and startExecutable with 0, and starts nothing."""
import sys
from xmlrpc.server import SimpleXMLRPCServer

ANSWERS = {"getVersion": "DSP stand-in 1.0", "startExecutable": 0}


class Dsp:
    def _dispatch(self, method, params):
        print(method, *params, flush=True)
        return ANSWERS[method]


server = SimpleXMLRPCServer(("127.0.0.1", int(sys.argv[1])), logRequests=False)
server.register_instance(Dsp())
print("listening on port", sys.argv[1], flush=True)
server.serve_forever()
