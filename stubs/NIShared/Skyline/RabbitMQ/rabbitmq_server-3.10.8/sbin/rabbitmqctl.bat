#!/bin/bash
# Stand-in for RabbitMQ's rabbitmqctl.bat: hands on to Debian's rabbitmqctl, with the node name and
# cookie of env.bat and the broker's folders under RABBITMQ_BASE.
. "$(dirname "$0")/../../../../../common.sh"
rabbit_env
exec "$RABBIT_BIN/rabbitmqctl" "$@"
