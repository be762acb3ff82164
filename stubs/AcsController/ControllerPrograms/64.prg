! D-Buffer (buffer 64) of the controller stand-in: loaded when the stand-in creates a controller,
! as a real controller keeps its programs. It declares the arrays of an error-map node as the node
! is created (default names and point counts); declare further arrays here, as on a real controller.
! 1D: correction and position arrays (10 points)
global real static MapErr1D_Ax0_Zone0(10)
global real static MapPos1D_Ax0_Zone0(10)
! 2D: X and Y correction tables (Y count)(X count), X and Y positions
global real static MapErr2D_X_Ax01_Zone0(5)(10)
global real static MapErr2D_Y_Ax01_Zone0(5)(10)
global real static MapPos2D_X_Ax01_Zone0(10)
global real static MapPos2D_Y_Ax01_Zone0(5)
! 2.5D: Z correction table (Y count)(X count), X and Y positions
global real static MapErr25D_Z_Ax01_Zone0(5)(10)
global real static MapPos25D_X_Ax01_Zone0(10)
global real static MapPos25D_Y_Ax01_Zone0(5)
