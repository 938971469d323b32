#!/usr/bin/env bash
# Stand-in for the remote Mac that SshDeployTechnique and MacDetector reach over SSH (no Mac can be
# had here): Debian's OpenSSH server on 127.0.0.1, a test account with a password and sudo, and the
# stand-ins for the Mac's `installer` command and the agent's uninstaller. Idempotent; run as root.
# Usage: stubs/MacHost/setup.sh [PORT]   (default 2222; the server also listens on 127.0.0.1:22,
# the port SshCommunication.Connect uses when the address names none, as MacDetector's does)
# Account: MACHOST_USER / MACHOST_PASSWORD (defaults eatest / EaTest-Pass1).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
port="${1:-2222}"
user="${MACHOST_USER:-eatest}"
password="${MACHOST_PASSWORD:-EaTest-Pass1}"

need=()
[ -x /usr/sbin/sshd ] || need+=(openssh-server)
command -v sudo >/dev/null 2>&1 || need+=(sudo)
if [ ${#need[@]} -gt 0 ]; then
    export DEBIAN_FRONTEND=noninteractive
    # Keep the package from starting its own server on all addresses.
    policy=/usr/sbin/policy-rc.d
    own_policy=0
    if [ ! -e "$policy" ]; then printf '#!/bin/sh\nexit 101\n' > "$policy"; chmod 755 "$policy"; own_policy=1; fi
    apt-get install -y -qq "${need[@]}" >/dev/null 2>&1 || { apt-get update -qq && apt-get install -y -qq "${need[@]}" >/dev/null; }
    [ "$own_policy" = 1 ] && rm -f "$policy"
fi

id "$user" >/dev/null 2>&1 || useradd -m -s /bin/bash "$user"
echo "$user:$password" | chpasswd
usermod -aG sudo "$user"

install -m 755 "$here/installer" /usr/local/sbin/installer
install -D -m 755 "$here/EndpointAgentDaemon" /usr/local/lib/machost/EndpointAgentDaemon

ssh-keygen -A >/dev/null
mkdir -p /run/sshd
for p in $(printf '%s\n' "$port" 22 | sort -u); do
    pidfile="/run/machost-sshd-$p.pid"
    if [ -f "$pidfile" ] && kill -0 "$(cat "$pidfile")" 2>/dev/null; then continue; fi
    if (echo > "/dev/tcp/127.0.0.1/$p") 2>/dev/null; then echo "MacHost: 127.0.0.1:$p is taken, not started there" >&2; continue; fi
    /usr/sbin/sshd -o Port="$p" -o ListenAddress=127.0.0.1 -o PidFile="$pidfile" \
        -o PasswordAuthentication=yes -o UsePAM=yes
    for _ in $(seq 50); do (echo > "/dev/tcp/127.0.0.1/$p") 2>/dev/null && break; sleep 0.1; done
done
echo "MacHost: sshd on 127.0.0.1:$port (and :22), user $user"
