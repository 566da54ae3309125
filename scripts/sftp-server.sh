#!/usr/bin/env bash
# Starts the lab's SFTP server for the NoLIMS plug-in: Debian's openssh-server on 127.0.0.1:2222, with the
# user and password that NoLIMS.Settings.Json names and Inbox and Outbox in its home. Runs as root.
set -e
settings="$(dirname "$0")/../NoLIMS.SyncSide/NoLIMS.Settings.Json"
setting() { sed -n "s/.*\"$1\": *\"\([^\"]*\)\".*/\1/p" "$settings"; }
user=$(setting User)
pass=$(setting Pass | base64 -d)
dir=/var/lib/nolims-sftp

if [ ! -x /usr/sbin/sshd ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y openssh-server
fi
id -u "$user" >/dev/null 2>&1 || useradd -m -s /bin/sh "$user"
echo "$user:$pass" | chpasswd
home=$(getent passwd "$user" | cut -d: -f6)
mkdir -p "$home/$(setting Inbox)" "$home/$(setting Outbox)"
chown "$user:" "$home/$(setting Inbox)" "$home/$(setting Outbox)"

if [ -f "$dir/sshd.pid" ] && kill -0 "$(cat "$dir/sshd.pid")" 2>/dev/null; then
    exit 0
fi
mkdir -p "$dir" /run/sshd
[ -f "$dir/host_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$dir/host_key"
cat > "$dir/sshd_config" <<CONF
ListenAddress 127.0.0.1
Port 2222
HostKey $dir/host_key
PidFile $dir/sshd.pid
UsePAM no
PasswordAuthentication yes
KbdInteractiveAuthentication no
AllowUsers $user
Subsystem sftp internal-sftp
CONF
/usr/sbin/sshd -f "$dir/sshd_config"
