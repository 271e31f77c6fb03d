#!/usr/bin/env bash
# Stand-in for the tunnel's SSH server: Debian's openssh-server on 127.0.0.1:2222 only, with its
# host key and the user keys made here at run time, in /tmp/rc-sshd:
#   keys/id_rsa     a key the server accepts for the user rctunnel
#   refused/id_rsa  a key it refuses
# The user rctunnel (password rctunnel) is made on this machine; needs root. Does nothing when the
# port already listens.
set -eu
dir=/tmp/rc-sshd
if (exec 3<>/dev/tcp/127.0.0.1/2222) 2>/dev/null; then
  exit 0
fi
mkdir -p "$dir/keys" "$dir/refused" /run/sshd
for key in "$dir/host_key" "$dir/keys/id_rsa" "$dir/refused/id_rsa"; do
  [ -f "$key" ] || ssh-keygen -q -t rsa -b 2048 -m PEM -N '' -f "$key"
done
cp "$dir/keys/id_rsa.pub" "$dir/authorized_keys"
id rctunnel >/dev/null 2>&1 || useradd -M -s /bin/sh rctunnel
echo rctunnel:rctunnel | chpasswd
cat > "$dir/sshd_config" <<CONF
ListenAddress 127.0.0.1:2222
HostKey $dir/host_key
PidFile $dir/sshd.pid
AuthorizedKeysFile $dir/authorized_keys
StrictModes no
UsePAM no
PasswordAuthentication yes
KbdInteractiveAuthentication no
AllowTcpForwarding remote
CONF
/usr/sbin/sshd -f "$dir/sshd_config" -E "$dir/sshd.log"
