#!/bin/bash
# Stand-in for the installer's rabbitmqconfig.bat: sets the variables of env.bat (named by
# RABBITMQ_CONF_ENV_FILE) and runs the batch script named by its first argument with the others.
# As cmd does for a called script, it turns each doubled % back into one.
. "$(dirname "$0")/../../common.sh"
load_env_bat "$RABBITMQ_CONF_ENV_FILE"
args=()
for arg in "${@:2}"; do args+=("${arg//%%/%}"); done
exec "$1" "${args[@]}"
