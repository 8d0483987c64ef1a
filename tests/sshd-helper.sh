#!/usr/bin/env bash
# Aide des tests : un sshd OpenSSH privé sur 127.0.0.1 (connexion par clé, par clé à passphrase, par mot de
# passe ; SFTP). Le PATH de ses sessions commence par stubs/ du projet, où `lxc` connaît la vm imprimée.
#   bash tests/sshd-helper.sh start <dossier>   génère clés et configuration dans <dossier>, lance sshd,
#                                               imprime port, utilisateurs, clés et secrets (clé=valeur)
#   bash tests/sshd-helper.sh stop <dossier>    arrête le sshd de ce dossier (fichier pid)
set -euo pipefail
action=${1:-}
dir=${2:-}
[ -n "$dir" ] || { echo "usage : $0 start|stop <dossier>" >&2; exit 2; }
case "$action" in
  stop)
    [ -f "$dir/sshd.pid" ] && kill "$(cat "$dir/sshd.pid")" 2>/dev/null
    exit 0 ;;
  start) ;;
  *) echo "usage : $0 start|stop <dossier>" >&2; exit 2 ;;
esac

stubs=$(cd "$(dirname "$0")/.." && pwd)/stubs
mkdir -p "$dir"
dir=$(cd "$dir" && pwd)
chmod 755 "$dir"
rm -f "$dir"/host_ed25519* "$dir"/id_plain* "$dir"/id_passphrase*
secret() { head -c 18 /dev/urandom | base64 | tr -d '/+='; }
passphrase=$(secret)
ssh-keygen -q -t ed25519 -N '' -C ssh-client-host -f "$dir/host_ed25519"
ssh-keygen -q -t ed25519 -N '' -C ssh-client-plain -f "$dir/id_plain"
ssh-keygen -q -t ed25519 -N "$passphrase" -C ssh-client-passphrase -f "$dir/id_passphrase"
cat "$dir/id_plain.pub" "$dir/id_passphrase.pub" > "$dir/authorized_keys"
chmod 644 "$dir/authorized_keys"

# Compte local à mot de passe (créé s'il manque, mot de passe renouvelé à chaque lancement).
password_user=sshclient-pw
vm=ssh-client-vm
id "$password_user" >/dev/null 2>&1 || useradd -m -s /bin/sh "$password_user"
password=$(secret)
echo "$password_user:$password" | chpasswd

port=
for candidate in $(shuf -i 20000-60999 -n 100); do
  if ! (exec 3<>"/dev/tcp/127.0.0.1/$candidate") 2>/dev/null; then port=$candidate; break; fi
done
[ -n "$port" ] || { echo "aucun port libre trouvé" >&2; exit 1; }

cat > "$dir/sshd_config" <<CONFIG
ListenAddress 127.0.0.1
Port $port
HostKey $dir/host_ed25519
AuthorizedKeysFile $dir/authorized_keys
PidFile $dir/sshd.pid
StrictModes no
UsePAM no
PasswordAuthentication yes
PermitRootLogin yes
Subsystem sftp internal-sftp
SetEnv PATH=$stubs:/usr/local/bin:/usr/bin:/bin LXC_STUB_INSTANCES=$vm
CONFIG

mkdir -p /run/sshd
/usr/sbin/sshd -f "$dir/sshd_config"
for _ in $(seq 100); do
  (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
  sleep 0.1
done

cat <<INFO
port=$port
user=$(id -un)
key=$dir/id_plain
passphrase_key=$dir/id_passphrase
passphrase=$passphrase
password_user=$password_user
password=$password
vm=$vm
INFO
