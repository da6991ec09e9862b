#!/usr/bin/env python3
"""Stand-in for the TALLAVO runtime (not the runtime itself): an OpenAI-compatible server on
127.0.0.1:8553 under /v1/openai/. It answers only while the TorritixTechHub service is Running in the
Windows-host stand-in ($WINDOWS_HOST_DIR/services/torritixtechhub), and 503 otherwise. Its models are
the folders that installed packages put in $WINDOWS_HOST_DIR/fs/ProgramData/Torritix/Models. A chat
reply echoes the last user message and says how long the conversation is; usage counts words.
"""
import json
import os
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HOST = os.environ["WINDOWS_HOST_DIR"]
MODELS = os.path.join(HOST, "fs", "ProgramData", "Torritix", "Models")
PREFIX = "/v1/openai/"


def service_running():
    try:
        with open(os.path.join(HOST, "services", "torritixtechhub")) as f:
            return f.read().strip() == "Running"
    except OSError:
        return False


def installed_models():
    return sorted(os.listdir(MODELS)) if os.path.isdir(MODELS) else []


def text_of(message):
    content = message.get("content") or ""
    return content if isinstance(content, str) else " ".join(p.get("text", "") for p in content)


class Handler(BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def send_json(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def send_error_json(self, status, message):
        self.send_json(status, {"error": {"message": message, "type": "invalid_request_error", "code": None}})

    def do_GET(self):
        if not service_running():
            return self.send_error_json(503, "The TorritixTechHub service is not running.")
        if self.path.rstrip("/") != PREFIX + "models":
            return self.send_error_json(404, f"No route {self.path}.")
        self.send_json(200, {"object": "list", "data": [
            {"id": m, "object": "model", "created": 0, "owned_by": "tallavo"} for m in installed_models()]})

    def do_POST(self):
        if not service_running():
            return self.send_error_json(503, "The TorritixTechHub service is not running.")
        if self.path.rstrip("/") != PREFIX + "chat/completions":
            return self.send_error_json(404, f"No route {self.path}.")
        request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
        model, messages = request.get("model"), request.get("messages", [])
        if model not in installed_models():
            return self.send_error_json(404, f"The model '{model}' is not installed.")
        last = next((text_of(m) for m in reversed(messages) if m.get("role") == "user"), "")
        words = f"({len(messages)} messages so far) You said: {last}".split()
        usage = {"prompt_tokens": sum(len(text_of(m).split()) for m in messages),
                 "completion_tokens": len(words)}
        usage["total_tokens"] = usage["prompt_tokens"] + usage["completion_tokens"]
        head = {"id": f"chatcmpl-{time.time_ns()}", "created": int(time.time()), "model": model}

        if not request.get("stream"):
            return self.send_json(200, {**head, "object": "chat.completion", "usage": usage, "choices": [
                {"index": 0, "finish_reason": "stop", "message": {"role": "assistant", "content": " ".join(words)}}]})

        self.send_response(200)
        self.send_header("Content-Type", "text/event-stream")
        self.end_headers()

        def send(choices, **extra):
            chunk = {**head, "object": "chat.completion.chunk", "choices": choices, **extra}
            self.wfile.write(f"data: {json.dumps(chunk)}\n\n".encode())
            self.wfile.flush()

        for i, word in enumerate(words):
            time.sleep(0.02)
            delta = {"role": "assistant", "content": word} if i == 0 else {"content": " " + word}
            send([{"index": 0, "delta": delta, "finish_reason": None}])
        send([{"index": 0, "delta": {}, "finish_reason": "stop"}])
        if (request.get("stream_options") or {}).get("include_usage"):
            send([], usage=usage)
        self.wfile.write(b"data: [DONE]\n\n")


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", 8553), Handler).serve_forever()
