#!/usr/bin/env bash
# Starts Debian's openssh-server on 127.0.0.1:${SSHD_PORT:-2222} for the tests, with a test user, a password,
# and client keys made here (RSA, ECDSA, Ed25519 in OpenSSH and PEM format, one with a passphrase).
# Idempotent: does nothing when the server already answers. Needs root (useradd, sshd privilege separation).
set -eu
dir=${SSHD_DIR:-/tmp/security-sshd}
port=${SSHD_PORT:-2222}
user=sftptest
if [ -f "$dir/sshd.pid" ] && kill -0 "$(cat "$dir/sshd.pid")" 2>/dev/null; then exit 0; fi
mkdir -p "$dir/keys" /run/sshd
id "$user" >/dev/null 2>&1 || useradd -m -s /bin/bash "$user"
echo "$user:sftptest-pass" | chpasswd
home=$(getent passwd "$user" | cut -d: -f6)
k=$dir/keys
[ -f "$k/host_ed25519" ] || ssh-keygen -q -t ed25519 -N '' -f "$k/host_ed25519"
[ -f "$k/host_rsa" ] || ssh-keygen -q -t rsa -b 2048 -N '' -f "$k/host_rsa"
[ -f "$k/host_ecdsa" ] || ssh-keygen -q -t ecdsa -b 256 -N '' -f "$k/host_ecdsa"
[ -f "$k/id_rsa" ] || ssh-keygen -q -t rsa -b 2048 -N '' -f "$k/id_rsa"
[ -f "$k/id_rsa_pem" ] || ssh-keygen -q -t rsa -b 2048 -m PEM -N '' -f "$k/id_rsa_pem"
[ -f "$k/id_ecdsa" ] || ssh-keygen -q -t ecdsa -b 256 -N '' -f "$k/id_ecdsa"
[ -f "$k/id_ecdsa_pem" ] || ssh-keygen -q -t ecdsa -b 256 -m PEM -N 'secret' -f "$k/id_ecdsa_pem"
[ -f "$k/id_ed25519" ] || ssh-keygen -q -t ed25519 -N '' -f "$k/id_ed25519"
[ -f "$k/id_ed25519_pass" ] || ssh-keygen -q -t ed25519 -N 'secret' -f "$k/id_ed25519_pass"
if command -v puttygen >/dev/null && [ ! -f "$k/id_rsa.ppk" ]; then
  puttygen "$k/id_rsa" -O private -o "$k/id_rsa.ppk" --new-passphrase /dev/null
fi
chmod 600 "$k"/*; chmod 644 "$k"/*.pub
mkdir -p "$home/.ssh" "$home/share"
cat "$k"/id_*.pub > "$home/.ssh/authorized_keys"
chown -R "$user:" "$home/.ssh" "$home/share"
chmod 700 "$home/.ssh"; chmod 600 "$home/.ssh/authorized_keys"
cat > "$dir/sshd_config" <<CONF
ListenAddress 127.0.0.1
Port $port
HostKey $k/host_ed25519
HostKey $k/host_rsa
HostKey $k/host_ecdsa
PidFile $dir/sshd.pid
PasswordAuthentication yes
KbdInteractiveAuthentication yes
PubkeyAuthentication yes
UsePAM yes
AllowTcpForwarding yes
PermitRootLogin no
AllowUsers $user
Subsystem sftp internal-sftp
LogLevel VERBOSE
CONF
/usr/sbin/sshd -f "$dir/sshd_config" -E "$dir/sshd.log"
for i in $(seq 50); do [ -f "$dir/sshd.pid" ] && break; sleep 0.1; done
