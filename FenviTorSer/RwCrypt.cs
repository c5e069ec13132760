using System;

namespace IxleRia {
    /// <summary>
    /// Kleine Klasse um Strings in eine Zahl umzuwandeln
    /// </summary>
    static class RwCrypt {

        /// <summary>
        /// static Crypt that converts strings to a ulong string
        /// </summary>
        /// <param name="str">String to be converted</param>
        /// <param name="key">Only for divers set to 0</param>
        /// <returns>ulong number</returns>
        internal static ulong Crypt(string str,ulong key) {
            // Crpytomatix
            byte[] CMat=new byte[]{0x03,0x07,0x01,0x06,0x05,0x00,0x02,0x04};
            byte[] Backup=new byte[8];
            ulong rkey;

            // The string is always hashed with odd length, so "ab" becomes "abx". A null string
            // throws here.
            if((str.Length&0x01)==0) str+="x";
            char[] Buffer=str.ToCharArray();
            ulong q=0x88fcc1;
            ulong shiftvalue;
            int Cycles;
            // The cycle count uses the padded length, so fewer passes are made over longer
            // strings.
            if(str.Length<8) Cycles=10; // 10 cycles for small...
            else if(str.Length<16) Cycles=6; // 6 cycles for medium
            else Cycles=3; // 3 cycles for large

            for(int y=0;y<Cycles;y++) {
                for(int x=0;x<str.Length;x++) {
                    // Adding a low byte below this bound cannot pass the ulong maximum; at or
                    // above it the byte is subtracted instead. Characters above 255 count only by
                    // their low byte.
                    if(q<0xffffffffffffff00) q+=(byte)Buffer[x];
                    else q-=(byte)Buffer[x];
                    // Pseudo - rotate left
                    shiftvalue=q>>56;
                    q=q<<8;
                    q+=shiftvalue;
                }
            }

            q^=key;
            byte b;

            for(int i=0;i<8;i++) {
                b=(byte)(q&0xff);
                q>>=8;
                // The low byte of q goes first and is placed by CMat; since CMat holds each index
                // 0 to 7 once, every Backup slot is filled.
                Backup[CMat[i]]=b;
            }

            for(int z=0;z<8;z++) {
                if((Backup[z]&(1<<CMat[z]))==0) Ror(ref Backup[z]);
                else Rol(ref Backup[z]);
                // Adding at most 7 only below 0xF8 keeps the byte from wrapping, e.g. 0xF7+7=0xFE.
                if(Backup[z]<0xF8) Backup[z]+=CMat[z];
            }

            // Backup[0] ends up as the most significant byte of the result.
            rkey=(ulong)Backup[0];
            for(int u=1;u<8;u++) {
                rkey<<=8;
                rkey+=Backup[u];
            }
            return rkey;
        }
        
        /// <summary>
        /// Simple "rotate left" bit routine for artificial data encoding
        /// In difference to the standard rotate left function this one
        /// uses a logic 1 as new bit 0 if the first bit was a logic 0
        /// </summary>
        /// <param name="b">byte to be operated upon</param>
        private static void Rol(ref byte b) {
            // Unlike a true rotate, a clear top bit brings in a 1 at bit 0, and a set top bit is
            // dropped.
            if((b&0x80)==0) {
                b=(byte)(b<<1);b=(byte)(b+1);
            } else {
                b=(byte)(b<<1);
            }
        }
        
        /// <summary>
        /// Simple "rotate right" bit routine for artificial data encoding
        /// In difference to the standard rotate right function this one
        /// uses a logic 0 as new bit 7 if the first bit was a logic 0
        /// </summary>
        /// <param name="b">Byte to be operated upon</param>
        private static void Ror(ref byte b) {
            if((b&0x01)==0) {
                b=(byte)(b>>1);b=(byte)(b&0x80);
            } else {
                b=(byte)(b>>1);
            }
        }
    }
}
