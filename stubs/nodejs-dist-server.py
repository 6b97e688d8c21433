#!/usr/bin/env python3
# Stand-in for the Node.js download server, for tests only: serves the folder given first over HTTPS on
# 127.0.0.1:443 with the certificate and key given next, and logs each request to standard error.
import functools, http.server, ssl, sys

folder, cert, key = sys.argv[1:4]
server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder))
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
