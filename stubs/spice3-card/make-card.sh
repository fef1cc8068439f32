#!/usr/bin/env bash
# Stand-in for the SP-ICE-3 card's hardware (FPGA sysfs attributes, /dev/spice3 devices, RTC, EEPROM):
# builds the folder tree that SPICE3_HW_ROOT points the card programs at, then starts the card OS's update daemon
# (update-daemon) and responder.py on it.
# Usage: make-card.sh <folder>   (prints the responder's pid; both also stop by themselves once <folder> is removed)
set -euo pipefail
root=$(realpath -m "${1:?usage: make-card.sh <folder>}")
sys=$root/sys/class/engine/engine
dev=$root/dev/spice3
mkdir -p "$sys" "$root/sys/class/eeprom/eeprom" "$dev" "$root/etc/spice3/AdapterBoards/SupportedAdapters" "$root/tmp/eeprom"
mkdir -p "$root/home/spice3/"{AdapterBoards,log,procvarfiles,corrfiles,binfiles,autostart}

# attr <file> <lines...>: a sysfs attribute holding the given lines ("index: value", as the driver parses them)
attr() { local f=$1; shift; printf '%s\n' "$@" > "$f"; }
# registers: 16 indexed values, read as decimal, bool or hex
regs() { for f in "$@"; do attr "$sys/$f" "${REGS[@]}"; done; }
REGS=(); for i in $(seq 0 15); do REGS+=("$i: 0x0"); done

regs arm_laser debug_gpio_reg disable_axes enable_encoder_index enable_pcorr0 enable_pcorr1 enable_pilot enable_port \
  enable_power0cal enable_power1cal enable_vcorr0 enable_vcorr1 encoder_position encoder_scale fpga_version headcomm_config \
  invert_encoder_direction lag_combined_max lag_max laser_status last_overflow leds_latch leds_mux list_id mode model_config \
  motf_distance motf_invfactor1x_speed motf_mode motf_source motf_status motf_xform motor_command motor_disable_limit \
  motor_estop_acceleration motor_min_velocity motor_status motor_step_width motor_target motor_zeroing part_sensor_response_time \
  pcu_status port_din port_direction port_latch port_level port_mux port_polarity port_wr_delay port_wr_width pow_led_pattern \
  power0_scale power1_scale power_wr_delay power_wr_width progress_id sfio_din simulate_encoder smon_command0 smon_command1 \
  smon_control smon_error_status smon_goodValue0 smon_goodValue1 smon_mask0 smon_mask1 smon_period smon_timeout spi_bittiming \
  spi_config spi_timing tracebuffer_control0 tracebuffer_control1 tracebuffer_control2 tracebuffer_control3 tracebuffer_status \
  wobble_settings
attr "$sys/frame_id" "0: 0"
attr "$sys/time_scale" "0: 4194304"
attr "$sys/driver_stat" "0: 0"
attr "$sys/tickle" "0: 0 0 1 0"
attr "$sys/motf_offset" "0: 0 0 0"
attr "$sys/power0_config" "0: 0 0"; attr "$sys/power1_config" "0: 0 0"
attr "$sys/debounce_part_sensor" "0: 0 0"; attr "$sys/suppress_part_sensor" "0: 0 0"
attr "$sys/speed_limit" "x: 0 0" "y: 0 0" "z: 0 0"
for f in enable_fcorr dac encoder_sim_speed motor_position; do
  attr "$sys/$f" "0: 0 0 0 0 0x0" "1: 0 0 0 0 0x0" "2: 0 0 0 0 0x0" "3: 0 0 0 0 0x0"
done
# correction slots hold the layers (X Y Z M) of the server's default correction, which it checks right after writing them
attr "$sys/corr_config" "0: 8 8 -1 -1 0x0" "1: 8 8 -1 -1 0x0" "2: 8 8 -1 -1 0x0" "3: 8 8 -1 -1 0x0"
sed -i 's/ 0 0 0 0x0$/ 0/' "$sys/enable_fcorr" "$sys/dac" "$sys/motor_position"
sed -i 's/ 0 0x0$//' "$sys/encoder_sim_speed"
for h in 0 1; do
  attr "$sys/field_xform$h" "4194304 0 0" "0 4194304 0" "0 0 4194304" "0 0 0"
  attr "$sys/lag_comp$h" "0 0 0" "1 0 0" "2 0 0"
  attr "$sys/head_bias$h" "0: 0 0 0"
done
cp "$sys/field_xform0" "$sys/inv_field_xform0"
for f in positions last_positions; do attr "$sys/$f" "0 0 0 0" "0 0 0 0" "0 0 0 0" "0 0 0 0" "0 0 0 0" "0 0 0 0" "0 0 0 0" "0 0 0 0"; done
# attributes the driver only writes
for f in abort_mark headcomm_execute headcomm_prepare kick_engine motor_clear_alarm motor_clear_home motor_execute motor_stop \
  port_clear port_set port_toggle reset_encoder reset_engine reset_headcomm reset_motf spi_enable spi_reset spi_start start_mark \
  tracebuffer_clear tracebuffer_trigger trigger_scanner_error wakeup_id; do : > "$sys/$f"; done

ee=$root/sys/class/eeprom/eeprom
attr "$ee/uio_version" "0: 0x0" "1: 0x0"; attr "$ee/status" "0: 0" "1: 0"
attr "$ee/dev_addr" "0: 80" "1: 81"; attr "$ee/mem_addr" "0: 0" "1: 0"; : > "$ee/reset"

# devices read in blocking loops are FIFOs (responder.py holds their other end); the rest are plain files
for f in engine0 pcu0 headcomm0 headcomm1 spi0 spi1 spi2 spi3 trace; do [ -p "$dev/$f" ] || { rm -f "$dev/$f"; mkfifo "$dev/$f"; }; done
for f in eeprom0 eeprom1; do [ -f "$dev/$f" ] || head -c 32768 /dev/zero > "$dev/$f"; done
for f in pcorr powercal0 powercal1 fcorr0 fcorr1 fcorr2 fcorr3; do : > "$dev/$f"; done
: > "$root/dev/rtc0"
[ -f "$root/tmp/eeprom/SN.txt" ] || echo "SN312345" > "$root/tmp/eeprom/SN.txt"

# web interface (024): firmware image and driver versions, a network interface, the update folder and update log, the
# update's progress file (served as /Content/update.txt), the card's sudo (<folder>/usr/bin) and its update daemon
echo "1.38.2" > "$root/spice3-image-version"
attr "$sys/drv_version" "1.0.0"
mkdir -p "$root/sys/class/net/eth0" "$root/var/updates" "$root/var/log" "$root/media/fat"
echo "00:00:00:00:00:00" > "$root/sys/class/net/eth0/address"
[ -f "$root/home/spice3/log/update.spice3.log" ] || echo "Booted from the stand-in card" > "$root/home/spice3/log/update.spice3.log"
mkdir -p "$root/opt/OBNELIN/SPICE3/lib/Content" "$root/usr/bin"
touch "$root/opt/OBNELIN/SPICE3/lib/Content/update.txt"

here=$(dirname "$(realpath "$0")")
ln -sf "$here/sudo" "$root/usr/bin/sudo"
setsid bash "$here/update-daemon" "$root" >> "$root/update-daemon.log" 2>&1 < /dev/null &
rm -f "$root/responder.ready"
setsid python3 "$here/responder.py" "$root" > "$root/responder.log" 2>&1 < /dev/null &
echo $! | tee "$root/responder.pid"
for _ in $(seq 100); do [ -f "$root/responder.ready" ] && break; sleep 0.05; done
