#!/usr/bin/env bash
# STAND-IN helper, not part of the product: starts a real FTP server (vsftpd, from Debian's
# packages) on 127.0.0.1 only, for the program's FTP jobs against the cloud stand-in. It makes a
# local account whose home is the site's folder, and prints the values to give the project
# (host, port, user, password, root). Run as root.
#   stubs/ftp/start-ftp.sh [PORT] [SITE_DIR]     (defaults: 2121, /srv/galsatra-ftp)
# Environment: GALSATRA_FTP_USER (default galsatra), GALSATRA_FTP_PASSWORD (default: random).
set -euo pipefail
PORT="${1:-2121}"
SITE="${2:-/srv/galsatra-ftp}"
USER_NAME="${GALSATRA_FTP_USER:-galsatra}"
PASS="${GALSATRA_FTP_PASSWORD:-$(head -c 12 /dev/urandom | od -An -tx1 | tr -d ' \n')}"
RUN=/run/galsatra-ftp

if ! command -v vsftpd >/dev/null 2>&1; then
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q vsftpd >/dev/null
fi
grep -qx /bin/sh /etc/shells || echo /bin/sh >> /etc/shells
mkdir -p "$SITE" "$RUN/empty"
if ! id "$USER_NAME" >/dev/null 2>&1; then
  useradd -d "$SITE" -s /bin/sh "$USER_NAME"
fi
usermod -d "$SITE" "$USER_NAME"
echo "$USER_NAME:$PASS" | chpasswd
chown -R "$USER_NAME" "$SITE"

cat > "$RUN/vsftpd.conf" <<CONF
listen=YES
listen_ipv6=NO
listen_address=127.0.0.1
listen_port=$PORT
background=YES
anonymous_enable=NO
local_enable=YES
write_enable=YES
local_umask=022
chroot_local_user=YES
allow_writeable_chroot=YES
pasv_enable=YES
pasv_address=127.0.0.1
pasv_min_port=30000
pasv_max_port=30100
secure_chroot_dir=$RUN/empty
pam_service_name=vsftpd
seccomp_sandbox=NO
isolate=NO
isolate_network=NO
xferlog_enable=YES
vsftpd_log_file=$RUN/vsftpd.log
CONF

OLD="$(cat "$RUN/pid" 2>/dev/null || true)"
if [ -n "$OLD" ] && kill -0 "$OLD" 2>/dev/null; then
  kill "$OLD" || true
  sleep 1
fi
vsftpd "$RUN/vsftpd.conf"
sleep 1
pgrep -n -f "vsftpd $RUN/vsftpd.conf" > "$RUN/pid" || true
echo "FTP stand-in on 127.0.0.1:$PORT  user=$USER_NAME  password=$PASS  root=/  (files in $SITE)"
