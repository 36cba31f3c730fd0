-- Version of the FPGA image (placeholder image of this build).
library ieee;
use ieee.std_logic_1164.all;

package version is
    constant FPGA_VERSION : std_logic_vector(15 downto 0) := x"0001";
end package version;
