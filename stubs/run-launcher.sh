#!/usr/bin/env bash
# Starts the SOLTANOR launcher under Mono on the current $DISPLAY with the stand-ins of stubs/:
# the game's backend server (stubs/backend), the Windows desktop shell with FiveM (build/stubs/explorer.exe)
# and EasyTier's core (build/stubs/easytier-core.exe). Not part of the shipped launcher.
# Run `dotnet build` at the repo root first.
# Usage: stubs/run-launcher.sh [launcher output folder] [launcher arguments...]
set -euo pipefail

repo="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
out="$(cd "${1:-$repo/SOLTANORLauncher/bin/Debug/net48}" && pwd)"
shift $(( $# > 0 ? 1 : 0 ))
stubs="$repo/build/stubs"
backend="$repo/stubs/backend/bin/Debug/net48/SOLTANORBackendStub.exe"

for f in "$out/SOLTANORLauncher.exe" "$backend" "$stubs/explorer.exe" "$stubs/easytier-core.exe"; do
  if [ ! -f "$f" ]; then
    echo "run-launcher: missing $f; run 'dotnet build' at the repo root first." >&2
    exit 1
  fi
done
[ -n "${DISPLAY:-}" ] || echo "run-launcher: warning: DISPLAY is not set; the launcher needs an X display (e.g. Xvfb)." >&2

backend_pid=""
shell_pid=""
stop_stand_ins() {
  for pid in $shell_pid $backend_pid; do
    kill "$pid" 2>/dev/null && wait "$pid" 2>/dev/null || true
  done
}
trap stop_stand_ins EXIT
trap 'exit 130' INT TERM

mono "$backend" > "$stubs/backend.log" 2>&1 &
backend_pid=$!
# Ready when this backend says it listens (not merely when something answers on the port).
for _ in $(seq 50); do
  if ! kill -0 "$backend_pid" 2>/dev/null; then
    echo "run-launcher: the backend stand-in stopped; see $stubs/backend.log:" >&2
    cat "$stubs/backend.log" >&2
    exit 1
  fi
  if grep -q "listening on http://" "$stubs/backend.log"; then break; fi
  sleep 0.2
done
if ! grep -q "listening on http://" "$stubs/backend.log"; then
  echo "run-launcher: the backend stand-in did not start listening; see $stubs/backend.log" >&2
  exit 1
fi
echo "run-launcher: backend stand-in running (pid $backend_pid), log $stubs/backend.log"

(cd "$stubs" && exec ./explorer.exe > "$stubs/explorer.log" 2>&1) &
shell_pid=$!
echo "run-launcher: desktop shell stand-in running (pid $shell_pid), log $stubs/explorer.log"

cat > "$out/launcher.config.json" <<'EOF'
{
  "serverName": "星港 FiveM",
  "apiBaseUrl": "http://127.0.0.1:8765",
  "contentBaseUrl": "http://127.0.0.1:8765/content",
  "websiteUrl": "https://community.example/",
  "kookUrl": "https://kook.example/invite",
  "announcement": "欢迎来到星港。请填写真实的 FiveM 服务器地址。",
  "rules": [
    "进入服务器后请遵守社区规则和 RP 规范。",
    "遇到问题可通过官网或 KOOK 联系管理员。"
  ],
  "accentColor": "#7767a2",
  "carouselIntervalSeconds": 5,
  "ads": [
    { "image": "assets/ads/ad1.png", "title": "星港欢迎你", "subtitle": "专属 FiveM Roleplay 登录器", "linkUrl": "https://community.example/" },
    { "image": "assets/ads/ad2.png", "title": "加入 KOOK 社区", "subtitle": "获取公告、活动和客服支持", "linkUrl": "https://kook.example/invite" }
  ]
}
EOF
mkdir -p "$out/network"
cp "$stubs/easytier-core.exe" "$out/network/easytier-core.exe"

# The launcher looks for explorer.exe in its working directory under Mono.
cd "$stubs"
set +e
mono "$out/SOLTANORLauncher.exe" "$@"
status=$?
set -e
echo "run-launcher: launcher exited with $status; stopping the stand-ins."
exit $status
