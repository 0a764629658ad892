/*
 * Starts the program by passing a new BrameLorSektoru and the command-line arguments to
 * Baslat.Calistir, whose result becomes the process exit code.
 */
using CY.Arayuz;
using CY.Veri;
using System;

namespace BrameLor {
    public static class Giris {
        [STAThread]
        public static int Main(string[] args) {
            return Baslat.Calistir(new BrameLorSektoru(), args);
        }
    }                
}
