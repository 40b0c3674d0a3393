#!/usr/bin/env bash
# Starts Debian's openssh-server on 127.0.0.1:${SSHD_PORT:-2222} for the tests, with a test user, a password,
# and client keys made here (RSA, ECDSA, Ed25519 in OpenSSH and PEM format, one with a passphrase,
# and EC keys on a SoftHSM token),
# and on the next port a second server for a second user, sftpotp, whose keyboard-interactive login
# asks a password and then a one-time code (TOTP of the secret in its ~/.google_authenticator).
# Idempotent: does nothing when both servers already answer. Needs root (useradd, sshd privilege
# separation, /etc/pam.d/sshd) and libpam-google-authenticator.
set -eu
dir=${SSHD_DIR:-/tmp/security-sshd}
port=${SSHD_PORT:-2222}
user=sftptest
otpuser=sftpotp
running() { [ -f "$1" ] && kill -0 "$(cat "$1")" 2>/dev/null; }
if running "$dir/sshd.pid" && running "$dir/otp.pid"; then exit 0; fi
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
# The security key: a SoftHSM token (user PIN 1234) in a store of its own, with two EC P-256 keys
# put on it by OpenSC's pkcs11-tool: "ssh-key" (id 01) made on the token, and "ssh-cert" (id 02)
# made by openssl with a self-signed certificate. The program finds the store through SOFTHSM2_CONF.
hsm=$dir/softhsm
if command -v softhsm2-util >/dev/null && [ ! -f "$k/id_softhsm.pub" ]; then
  rm -rf "$hsm"; mkdir -p "$hsm/tokens"
  printf 'directories.tokendir = %s/tokens\nobjectstore.backend = file\nlog.level = ERROR\n' "$hsm" > "$hsm/softhsm2.conf"
  export SOFTHSM2_CONF=$hsm/softhsm2.conf
  softhsm2-util --init-token --free --label security-test --so-pin 12345678 --pin 1234 >/dev/null
  p11="pkcs11-tool --module /usr/lib/softhsm/libsofthsm2.so --login --pin 1234"
  $p11 --keypairgen --key-type EC:prime256v1 --id 01 --label ssh-key >/dev/null 2>&1
  openssl req -x509 -newkey ec -pkeyopt ec_paramgen_curve:prime256v1 -nodes -keyout "$hsm/key.pem" -subj /CN=ssh-cert -days 3650 -outform DER -out "$hsm/cert.der" 2>/dev/null
  openssl pkey -in "$hsm/key.pem" -outform DER -out "$hsm/key.der"
  openssl pkey -in "$hsm/key.pem" -pubout -outform DER -out "$hsm/pub.der"
  $p11 --write-object "$hsm/key.der" --type privkey --id 02 --label ssh-cert >/dev/null 2>&1
  $p11 --write-object "$hsm/pub.der" --type pubkey --id 02 --label ssh-cert >/dev/null 2>&1
  $p11 --write-object "$hsm/cert.der" --type cert --id 02 --label ssh-cert >/dev/null 2>&1
  rm "$hsm"/key.*
  ssh-keygen -D /usr/lib/softhsm/libsofthsm2.so > "$k/id_softhsm.pub" 2>/dev/null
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
running "$dir/sshd.pid" || /usr/sbin/sshd -f "$dir/sshd_config" -E "$dir/sshd.log"
for i in $(seq 50); do [ -f "$dir/sshd.pid" ] && break; sleep 0.1; done

# The one-time code is PAM's second question (nullok: users without a secret, as $user, are not asked).
id "$otpuser" >/dev/null 2>&1 || useradd -m -s /bin/bash "$otpuser"
echo "$otpuser:sftpotp-pass" | chpasswd
secret=$(getent passwd "$otpuser" | cut -d: -f6)/.google_authenticator
[ -f "$secret" ] || { head -c 10 /dev/urandom | base32; echo '" TOTP_AUTH'; } > "$secret"
chown "$otpuser:" "$secret"; chmod 400 "$secret"
grep -q pam_google_authenticator /etc/pam.d/sshd || sed -i '/^@include common-auth/a auth required pam_google_authenticator.so nullok' /etc/pam.d/sshd
sed -e "s/^Port .*/Port $((port + 1))/" -e "s|^PidFile .*|PidFile $dir/otp.pid|" -e "s/^AllowUsers .*/AllowUsers $otpuser/" "$dir/sshd_config" > "$dir/otp_config"
running "$dir/otp.pid" || /usr/sbin/sshd -f "$dir/otp_config" -E "$dir/sshd.log"
for i in $(seq 50); do [ -f "$dir/otp.pid" ] && break; sleep 0.1; done
