#!/usr/bin/env python3
"""Stand-in for the update server at callator.pl, which can't be reached here; for the tests only.

Serves the files of one folder over HTTPS on 127.0.0.1 with a certificate for callator.pl. It computes
nothing for the client: the manifest and the installer are files that the tests write into the folder.
Usage: server.py FOLDER PORT CERTIFICATE KEY
"""
import functools
import http.server
import ssl
import sys

folder, port, certificate, key = sys.argv[1], int(sys.argv[2]), sys.argv[3], sys.argv[4]
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder)
server = http.server.ThreadingHTTPServer(("127.0.0.1", port), handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(certificate, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
