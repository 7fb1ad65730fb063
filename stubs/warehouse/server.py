#!/usr/bin/env python3
"""Stand-in for the warehouse web server https://sklad.galdalix.example/: serves the folder site/ over
HTTPS on 127.0.0.1:443 with the certificate that start.sh makes. Not the real server."""
import functools, http.server, os, ssl

here = os.path.dirname(os.path.abspath(__file__))
http.server.SimpleHTTPRequestHandler.extensions_map[".webmanifest"] = "application/manifest+json"
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=os.path.join(here, "site"))
server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(os.path.join(here, "generated", "cert.pem"), os.path.join(here, "generated", "key.pem"))
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
