#!/usr/bin/env python3
"""Stand-in for the SendGrid v3 mail API, for local runs and tests (SendGrid itself can't be had here).

Listens on 127.0.0.1 and answers POST /v3/mail/send: 401 without a bearer key, 400 with
SendGrid-style errors when personalizations/to, from, a subject or content are missing, else 202,
keeping the accepted message as a JSON file in the outbox folder. With --port 0 a free port is
taken; the first line printed names the address.

    python3 stubs/sendgrid_standin.py --port 8025 --outbox /tmp/sendgrid-outbox
"""
import argparse
import json
import os
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def validate(message):
    """Returns the errors that SendGrid would report for this message body."""
    errors = []

    def error(field, text):
        errors.append({"message": text, "field": field, "help": None})

    personalizations = message.get("personalizations")
    if not isinstance(personalizations, list) or not personalizations:
        error("personalizations", "The personalizations field is required and must have at least one personalization.")
        personalizations = []
    for index, personalization in enumerate(personalizations):
        if not isinstance(personalization, dict) or not personalization.get("to"):
            error(f"personalizations.{index}.to", "The to array is required for all personalization objects, and must have at least one email object with a valid email address.")
    if not isinstance(message.get("from"), dict) or not message["from"].get("email"):
        error("from.email", "The from object must be provided for every email send. It is an object that requires the email parameter, but may also contain a name parameter.")
    if not message.get("subject") and not all(isinstance(p, dict) and p.get("subject") for p in personalizations or [{}]):
        error("subject", "The subject is required. You can get around this requirement if you use a template with a subject defined or if every personalization has a subject defined.")
    content = message.get("content")
    if not isinstance(content, list) or not content or not all(isinstance(c, dict) and c.get("type") and c.get("value") for c in content):
        error("content", "Unless a valid template_id is provided, the content parameter is required. There must be at least one defined content block.")
    return errors


class Handler(BaseHTTPRequestHandler):
    outbox = "."

    def do_POST(self):
        if self.path != "/v3/mail/send":
            return self.reply(404, {"errors": [{"message": "Not found", "field": None, "help": None}]})
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length)
        authorization = self.headers.get("Authorization", "")
        if not authorization.startswith("Bearer ") or not authorization[7:].strip():
            return self.reply(401, {"errors": [{"message": "The provided authorization grant is invalid, expired, or revoked", "field": None, "help": None}]})
        try:
            message = json.loads(body)
        except ValueError:
            return self.reply(400, {"errors": [{"message": "Bad Request", "field": None, "help": None}]})
        errors = validate(message) if isinstance(message, dict) else [{"message": "Bad Request", "field": None, "help": None}]
        if errors:
            return self.reply(400, {"errors": errors})
        message_id = uuid.uuid4().hex
        os.makedirs(self.outbox, exist_ok=True)
        with open(os.path.join(self.outbox, message_id + ".json"), "w", encoding="utf-8") as handle:
            json.dump(message, handle, ensure_ascii=False, indent=2)
        self.reply(202, None, {"X-Message-Id": message_id})

    def reply(self, status, payload, headers=None):
        data = b"" if payload is None else json.dumps(payload).encode("utf-8")
        self.send_response(status)
        for name, value in (headers or {}).items():
            self.send_header(name, value)
        if data:
            self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, format, *args):
        pass


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8025)
    parser.add_argument("--outbox", default="sendgrid-outbox")
    args = parser.parse_args()
    Handler.outbox = args.outbox
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(f"http://127.0.0.1:{server.server_address[1]}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
