"""Stand-in for the Telegram Bot API, https://api.telegram.org/bot<token>/sendMessage (the discovery
notice of the web program).

Keeps every message it is sent in DATA/telegram/sent.jsonl, one JSON line each: the time, the bot's id
(the part of the token before ':'; the token itself is not kept), chat_id, text and the message_id given.
Answers as the Bot API does: {"ok": true, "result": {message}}; a token not shaped <digits>:<key> is
401 Unauthorized, a missing chat_id or empty text is 400 Bad Request. Takes form or JSON bodies.
"""
import json
import os
import re
import threading
import time
from urllib.parse import parse_qs

from stubhttp import json_response

TOKEN = re.compile(r"^/bot(\d+):([A-Za-z0-9_-]+)/(\w+)$")


class Telegram:
    HOSTS = ["api.telegram.org"]

    def __init__(self, folder):
        self.folder = folder
        self.lock = threading.Lock()

    def handle(self, r):
        m = TOKEN.match(r.path)
        if not m:
            return json_response(401, {"ok": False, "error_code": 401, "description": "Unauthorized"})
        bot, method = int(m.group(1)), m.group(3)
        if method != "sendMessage":
            return json_response(404, {"ok": False, "error_code": 404, "description": "Not Found"})
        kind = r.headers.get("Content-Type", "")
        if "json" in kind:
            fields = json.loads(r.body or b"{}")
        else:
            fields = {k: v[0] for k, v in parse_qs(r.body.decode("utf-8"), keep_blank_values=True).items()}
        fields.update({k: v[0] for k, v in r.query.items()})
        chat, text = str(fields.get("chat_id", "")), str(fields.get("text", ""))
        if not chat:
            return json_response(400, {"ok": False, "error_code": 400, "description": "Bad Request: chat not found"})
        if not text.strip():
            return json_response(400, {"ok": False, "error_code": 400, "description": "Bad Request: message text is empty"})
        with self.lock:
            os.makedirs(self.folder, exist_ok=True)
            path = os.path.join(self.folder, "sent.jsonl")
            number = 1
            if os.path.exists(path):
                with open(path, encoding="utf-8") as f:
                    number += sum(1 for _ in f)
            now = int(time.time())
            with open(path, "a", encoding="utf-8") as f:
                f.write(json.dumps({"date": now, "bot": bot, "chat_id": chat, "text": text,
                                    "message_id": number}, ensure_ascii=False) + "\n")
        chat_id = int(chat) if chat.lstrip("-").isdigit() else chat
        return json_response(200, {"ok": True, "result": {
            "message_id": number, "from": {"id": bot, "is_bot": True, "first_name": "stand-in"},
            "chat": {"id": chat_id, "type": "private"}, "date": now, "text": text}})
