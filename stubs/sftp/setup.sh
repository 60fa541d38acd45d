#!/bin/sh
# Local SFTP server for POST /UploadLog (SFTP upload, Utils/UploadFile.cs): the code connects to
# sftp.upload.example port 2222 and puts the batch's zip in the session's start directory.
# This script (run as root; it may be run again) installs Debian's openssh-server if missing,
# makes the test user (its home is the upload directory), starts a second sshd on 127.0.0.1:2222
# with password login and SFTP only, points sftp.upload.example at 127.0.0.1 in /etc/hosts and
# lists the server's keys for it in ~/.ssh/known_hosts.
set -eu

SFTP_USER="${SFTP_USER:-mimera}"
SFTP_PASSWORD="${SFTP_PASSWORD:-mimera-upload}"
UPLOAD_DIR="${SFTP_UPLOAD_DIR:-/srv/mimera-upload}"
CONFIG=/etc/ssh/sshd_config_mimera_upload
PIDFILE=/run/sshd_mimera_upload.pid

if [ ! -x /usr/sbin/sshd ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends openssh-server
fi

if ! id "$SFTP_USER" >/dev/null 2>&1; then
    useradd --home-dir "$UPLOAD_DIR" --no-create-home --shell /usr/sbin/nologin "$SFTP_USER"
fi
mkdir -p "$UPLOAD_DIR"
chown "$SFTP_USER:" "$UPLOAD_DIR"
echo "$SFTP_USER:$SFTP_PASSWORD" | chpasswd

mkdir -p /run/sshd
ssh-keygen -A >/dev/null
cat > "$CONFIG" <<CONF
ListenAddress 127.0.0.1
Port 2222
PidFile $PIDFILE
HostKey /etc/ssh/ssh_host_ed25519_key
HostKey /etc/ssh/ssh_host_rsa_key
HostKey /etc/ssh/ssh_host_ecdsa_key
UsePAM no
PasswordAuthentication yes
KbdInteractiveAuthentication no
PubkeyAuthentication no
PermitRootLogin no
AllowUsers $SFTP_USER
Subsystem sftp internal-sftp
ForceCommand internal-sftp
CONF

if [ -f "$PIDFILE" ] && kill -0 "$(cat "$PIDFILE")" 2>/dev/null; then
    kill "$(cat "$PIDFILE")"
    sleep 1
fi
/usr/sbin/sshd -f "$CONFIG"

if ! grep -Eq '^[[:space:]]*127\.0\.0\.1[[:space:]].*\bsftp\.upload\.example\b' /etc/hosts; then
    echo "127.0.0.1 sftp.upload.example" >> /etc/hosts
fi

# The upload trusts the server only by its key in the user's ~/.ssh/known_hosts (UploadFile.cs),
# so this user's file gets the keys of this server, in place of any earlier ones.
mkdir -p "$HOME/.ssh"
ssh-keygen -R "[sftp.upload.example]:2222" >/dev/null 2>&1 || true
keys=""
for i in 1 2 3 4 5; do
    keys="$(ssh-keyscan -p 2222 sftp.upload.example 2>/dev/null)" && [ -n "$keys" ] && break
    sleep 1
done
echo "$keys" >> "$HOME/.ssh/known_hosts"

echo "SFTP server: sftp://$SFTP_USER@sftp.upload.example:2222 (password $SFTP_PASSWORD), uploads land in $UPLOAD_DIR"
