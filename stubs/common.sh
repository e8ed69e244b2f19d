# Shared by the bash stand-ins in stubs/ for the Windows programs that rabbitmqconfig.exe drives.
# It gives them a PATH (the program hands the batch scripts an environment of its own), the places
# where the service manager stand-ins keep their records (Mono's registry, where Windows keeps
# them too) and the state folder, and the hand-on to Debian's RabbitMQ with the variables that the
# program wrote into env.bat.
export PATH=/usr/local/sbin:/usr/local/bin:/usr/sbin:/usr/bin:/sbin:/bin
REGISTRY=/etc/mono/registry/LocalMachine
STATE=/var/lib/rabbitmqconfig/stubs
RABBIT_BIN=/usr/lib/rabbitmq/bin

# Mono keeps a registry key as a folder with a lower-case name.
service_key() { echo "$REGISTRY/system/currentcontrolset/services/${1,,}"; }
erlsrv_key() { echo "$REGISTRY/software/ericsson/erlang/erlsrv/1.1/${1,,}"; }

# reg_get KEY NAME and reg_set KEY NAME VALUE: a string value in the key's values.xml.
reg_get() {
    [ -f "$1/values.xml" ] && sed -n "s|^<value name=\"$2\" type=\"string\">\(.*\)</value>\$|\1|p" "$1/values.xml"
}
reg_set() {
    mkdir -p "$1"
    { echo "<values>"
      [ -f "$1/values.xml" ] && grep '^<value name=' "$1/values.xml" | grep -v "^<value name=\"$2\""
      echo "<value name=\"$2\" type=\"string\">$3</value>"
      echo "</values>"; } > "$1/values.new"
    mv "$1/values.new" "$1/values.xml"
}

# Exports each '@set NAME=VALUE' line of a batch file, without the quotes that cmd keeps.
load_env_bat() {
    local line name value
    [ -f "$1" ] || return 0
    while IFS= read -r line; do
        line=${line%$'\r'}
        case $line in
            @set\ *=*) line=${line#@set }; name=${line%%=*}; value=${line#*=}; export "$name=${value//\"/}" ;;
        esac
    done < "$1"
}

# The Windows layout under RABBITMQ_BASE, in the variables of Debian's RabbitMQ scripts.
rabbit_env() {
    export HOME="$STATE" RABBITMQ_CONF_ENV_FILE=/dev/null
    export RABBITMQ_MNESIA_BASE="$RABBITMQ_BASE/db" RABBITMQ_LOG_BASE="$RABBITMQ_BASE/log"
    export RABBITMQ_ENABLED_PLUGINS_FILE="$RABBITMQ_BASE/enabled_plugins"
}
